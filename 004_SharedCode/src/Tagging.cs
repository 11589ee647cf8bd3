/*
 * Links tags to uploads through rows keyed on TagID and UploadID. Save replaces an upload's whole
 * tag set from a comma-separated string, normalising each name and creating any missing Tag first.
 * GetList joins the names back into a comma-separated string in name order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Data.SqlClient;
using renneTo;
using MySql.Data.MySqlClient;


public class Tagging : MySqlObject
{
    public Tagging() : base()
	{
        // Both IDs are registered as key columns, so a row is identified by the pair.
        RegisterPKProperty("TagID");
        RegisterPKProperty("UploadID");
    }

    public int TagID
    {
        get
        {
            return (int)GetProperty(0);
        }
        set
        {
            SetProperty(value, MethodBase.GetCurrentMethod());
        }
    }


    public int UploadID
    {
        get
        {
            return (int)GetProperty(0);
        }
        set
        {
            SetProperty(value, MethodBase.GetCurrentMethod());
        }
    }

    public void Save(int uploadID, int userID, string tagList)
    {
        Tagging t = new Tagging();
        // All existing taggings of the upload are deleted first, so the new list replaces the
        // upload's tags rather than extending them.
        t.DBDelete("WHERE UploadID = ?uploadID", new MySqlParameter("?uploadID", uploadID));
        Tag tag = new Tag();
        tag.UserID = userID;
        foreach (string tn in tagList.Split(",".ToCharArray()))
        {
            string tagName = tn.Trim().ToLower();
            // Walks backwards so Remove does not shift characters still to be visited. Only a-z,
            // 0-9 and spaces survive; for example, " Sun-Set! " becomes "sunset".
            for (int i = tagName.Length; i > 0; i--)
            {
                char c = tagName[i - 1];
                if (c < 'a' || 'z' < c)
                {
                    if (c < '0' || '9' < c)
                    {
                        if (c != ' ')
                            tagName = tagName.Remove(i - 1, 1);
                    }
                }
            }
            // Names left empty, such as those from ", ," pieces, are skipped.
            if (tagName == string.Empty)
                continue;
            tag.TagName = tagName;
            // The reused probe carries UserID and TagName for DBFirstMatch. When nothing is found,
            // a Tag is created and saved, so its TagID exists before the Tagging row is written.
            Tag ftag = (Tag)tag.DBFirstMatch();
            if (ftag == null)
            {
                ftag = new Tag();
                ftag.UserID = userID;
                ftag.TagName = tagName;
                ftag.DBSave();
            }
            Tagging t2 = new Tagging();
            t2.UploadID = uploadID;
            t2.TagID = ftag.TagID;
            t2.DBSave();
        }
    }

    public string GetList(int uploadID)
    {
        new Tag().DBCount(string.Empty);


        string retVal = string.Empty;
        Tagging tg = new Tagging();
        tg.UploadID = uploadID;
        foreach (MySqlObject obj in tg.DBMatch("TagName", "INNER JOIN Tag ON Tagging.TagID = Tag.TagID", "ORDER BY TagName"))
        {
            string tagName = (string)obj.GetAdditionalColumn("TagName", string.Empty);
            if (tagName != string.Empty)
            {

                // The separator goes before every name but the first, giving "a, b, c".
                if (retVal != string.Empty)
                    retVal += ", ";
                retVal += tagName;
            }
        }
        return retVal;
    }
}
