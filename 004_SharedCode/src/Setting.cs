/*
 * Keeps three upload-review settings in memory, backed by a settings table meant to hold one row.
 * The constructor loads that row when exactly one exists. With zero or several rows, it clears the
 * table and writes defaults of -1, 50 and 60. Save replaces the table's contents with the current
 * values by deleting every row and inserting one.
 */
using MySql.Data.MySqlClient;

using renneTo;

public class Setting
{
    public Setting()
    {
        SettingTable st = new SettingTable();
        long count = st.DBCount(string.Empty);
        if (count == 1)
        { // Load settings
            // Count was just checked as 1, so this loop reads a single row unless the table
            // changes between the two queries.
            foreach (MySqlObject obj in st.DBFind(string.Empty, string.Empty))
            {
                SettingTable returnedTable = (SettingTable) obj;
                UploadReviewID = returnedTable.UploadReviewID;
                UploadReviewImageSize = returnedTable.UploadReviewImageSize;
                UploadReviewPageSize = returnedTable.UploadReviewPageSize;
            }
        }
        else
        { // Set Default settings
            // Deleting first brings a table with two or more rows back to one row after the save.
            st.Execute("DELETE FROM " + st.TableName);
            UploadReviewID = -1;
			UploadReviewImageSize = 50;
			UploadReviewPageSize = 60;
            st.UploadReviewID = UploadReviewID;
            st.UploadReviewImageSize = UploadReviewImageSize;
            st.UploadReviewPageSize = UploadReviewPageSize;
            st.DBSave();
        }
    }

    #region Properties

    public int UploadReviewID { get; set; }

    public int UploadReviewImageSize { get; set; }

    public int UploadReviewPageSize { get; set; }

    #endregion

    public void Save()
    {
        SettingTable st = new SettingTable();
        // Every existing row goes, so after the insert the constructor's count check finds exactly
        // one row.
        st.Execute("DELETE FROM " + st.TableName);
        st.UploadReviewID = UploadReviewID;
        st.UploadReviewImageSize = UploadReviewImageSize;
        st.UploadReviewPageSize = UploadReviewPageSize;
        st.DBInsert();
    }
}
