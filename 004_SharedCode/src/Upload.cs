/*
 * Models one uploaded image as a MySqlObject row: the stored properties go through GetProperty and
 * SetProperty, while Init marks the ID and the computed properties. Files live at
 * RepositoryPath\UserID\Filename and are served from UploadURL/UserID/Filename, with thumbnails
 * beside them under a "T_" prefix that are created on demand whenever ThumbnailPath is read. The
 * custom finders and the previous/next lookups add a clause that skips blocked rows. Saving a
 * blocked upload removes its files and download records, and deleting removes the files before the
 * row. The class also builds web image controls, converts rows to Photo objects, and computes a
 * pixel hash that the duplicate queries group on.
 */
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using renneTo;

public class Upload : MySqlObject
{
    /// <summary>
    /// Cached upload folder, stored with a trailing backslash. While it is null or empty, the
    /// getter reads it again from configuration.
    /// </summary>
    private string repositoryPath;
    /// <summary>
    /// Empty until first use, when the UploadURL getter loads the app setting. It is kept with a
    /// trailing slash whenever it is not null.
    /// </summary>
    private string uploadURL;

    public Upload()
    {
        Init();
    }
    public Upload(string connStr)
    {
        Init();
        ConnectionString = connStr;
    }
    /// <summary>
    /// Sets UploadID as the ID property and passes the path, URL, thumbnail and derived-description
    /// properties of this class to RegisterNonDbProperty.
    /// </summary>
    private void Init()
    {
        RegisterIDProperty("UploadID");

        RegisterNonDbProperty("ThumbnailPath");
        RegisterNonDbProperty("ThumbnailURL");
        RegisterNonDbProperty("Thumbnail");
        RegisterNonDbProperty("FilePath");
        RegisterNonDbProperty("FileURL");
        RegisterNonDbProperty("UploadURL");
        RegisterNonDbProperty("RepositoryPath");
        RegisterNonDbProperty("DescriptionFromClientPath");
        uploadURL = string.Empty;
    }
    public int UploadID
    {
        get
        {
            return (int)GetProperty();
        }
        set
        {
            SetProperty(value);
        }
    }
    public int UserID
    {
        get
        {
            return (int)GetProperty();
        }
        set
        {
            SetProperty(value);
        }
    }
    public string Filename
    {
        get
        {
            return (string)GetProperty();
        }
        set
        {
            SetProperty(value);
        }
    }
    public System.DateTime UploadDate
    {
        get
        {
            return (System.DateTime)GetProperty();
        }
        set
        {
            SetProperty(value);
        }
    }
    public string Description
    {
        get
        {
            return (string)GetProperty();
        }
        set
        {
            SetProperty(value);
        }
    }
    public string ByLine
    {
        get
        {
            return (string)GetProperty();
        }
        set
        {
            SetProperty(value);
        }
    }
    public string ClientPath
    {
        get
        {
            return (string)GetProperty();
        }
        set
        {
            SetProperty(value);
        }
    }
    public string ImageHash
    {
        get
        {
            return (string)GetProperty();
        }
        set
        {
            SetProperty(value);
        }
    }
    public bool Blocked
    {
        get
        {
            return (bool)GetProperty(false);
        }
        set
        {
            SetProperty(value);
        }
    }
    public string ERRORDescriptionFromClientPath
    {
        get
        {
            // Takes the text between the last backslash and the last dot, so C:\pics\Bridge No.
            // 3.jpg gives "Bridge No. 3". If the name has no dot, LastIndexOf returns -1 and
            // Substring throws.
            string rval = ClientPath.Substring(ClientPath.LastIndexOf("\\") + 1);
            rval = rval.Substring(0, rval.LastIndexOf("."));
            return rval;
        }
    }
    public string DescriptionFromClientPath
    {
        get
        {
            // Starts from the same file name without folder and extension as above, then drops a
            // trailing number marker.
            string rval = ClientPath.Substring(ClientPath.LastIndexOf("\\") + 1);
            rval = rval.Substring(0, rval.LastIndexOf("."));
            List<string> words = new List<string>();
            // Splits on single spaces, so two spaces in a row leave an empty word in the list.
            words.AddRange(rval.Split(" ".ToCharArray()));
            // A one-word name is returned unchanged.
            if (words.Count > 1)
            {
                // Process NO
                string lastWord = words[words.Count - 1];
                // Matches a final word such as "No.3" in any case, so "Bridge No.3" becomes
                // "Bridge".
                if (lastWord.Trim().ToLower().StartsWith("no."))
                {
                    // Remove the NO
                    words.RemoveAt(words.Count - 1);
                    rval = string.Join(" ", words.ToArray());
                }
                else if (words.Count > 2 && words[words.Count - 2].ToLower() == "no.")
                {
                    // Remove the NO and the number
                    words.RemoveAt(words.Count - 1);
                    words.RemoveAt(words.Count - 1);
                    rval = string.Join(" ", words.ToArray());
                }
            }

            return rval;
        }
    }
    public string RepositoryPath
    {
        get
        {
            if (repositoryPath == null || repositoryPath == string.Empty)
            {
                try
                {
                    // If the UploadFolder setting is missing, EndsWith throws on null. The catch
                    // then leaves the field null, and the getter returns null and tries the
                    // setting again on the next read.
                    repositoryPath = System.Web.Configuration.WebConfigurationManager.AppSettings["UploadFolder"];
                    if (!repositoryPath.EndsWith("\\"))
                        repositoryPath += "\\";
                }
                catch (System.Exception) { }
            }
            return repositoryPath;
        }
        set
        {
            repositoryPath = value;
            // A null value throws here, because EndsWith is called on it.
            if (!repositoryPath.EndsWith("\\"))
                repositoryPath += "\\";
        }
    }
    public string FilePath
    {
        get
        {
            return RepositoryPath + UserID.ToString() + "\\" + Filename;
        }
    }
    public string FileURL
    {
        get
        {
            // Example: with UploadURL "/up/", UserID 7 and Filename "a.jpg", this gives
            // "/up/7/a.jpg".
            return (UploadURL + UserID.ToString() + "/" + Filename);
        }
    }
    public string ThumbnailPath
    {
        get
        {
            if (Filename == string.Empty)
                return string.Empty;

            string thumbnailFilePath = FilePath.Insert(FilePath.LastIndexOf("\\") + 1, "T_");
            try
            {
                AssureThumbnailExistance(thumbnailFilePath);
            }
            catch { }
            return thumbnailFilePath;
        }
    }
    public string UploadURL
    {
        get
        {
            if (uploadURL == string.Empty)
            {
                // Assigns through the property rather than the field, so the setter adds the
                // trailing slash.
                UploadURL = System.Web.Configuration.WebConfigurationManager.AppSettings["UploadURL"];
            }
            return uploadURL;
        }
        set
        {
            uploadURL = value;
            if (uploadURL != null)
            {
                if (!uploadURL.EndsWith("/"))
                    uploadURL += "/";
            }
        }
    }
    public string ThumbnailURL
    {
        get
        {
            // Reading ThumbnailPath first tries to create the thumbnail. If it still does not
            // exist, the full-size file's URL is returned instead.
            if (System.IO.File.Exists(ThumbnailPath))
                return (UploadURL + UserID.ToString() + "/T_" + Filename);
            return (UploadURL + UserID.ToString() + "/" + Filename);
        }
    }
    public System.Drawing.Image Thumbnail
    {
        get
        {
            // Prefers the thumbnail, then the original, and returns null when neither file exists.
            // An Image loaded with FromFile keeps its file locked until the caller disposes it.
            if (System.IO.File.Exists(ThumbnailPath))
                return System.Drawing.Image.FromFile(System.IO.Path.GetFullPath(ThumbnailPath));
            if (System.IO.File.Exists(FilePath))
                return System.Drawing.Image.FromFile(System.IO.Path.GetFullPath(FilePath));
            return null;
        }
    }
    #region Utility funcs
    /// <summary>
    /// Creates a Thumbnail version of the image at the given path if it doesn't exist yet. The
    /// image calls get full paths, as GDI+ under Mono does not map the backslashes itself.
    /// </summary>
    private void AssureThumbnailExistance(string path)
    {
        // Does nothing when the thumbnail already exists or when the original is missing. Any
        // failure, including a missing or non-numeric ThumbnailHeight setting, leaves no
        // thumbnail.
        if (!System.IO.File.Exists(path))
        {
            // Check if the original exists
            if (System.IO.File.Exists(FilePath))
            {
                try
                {
                    using System.Drawing.Image origImage = System.Drawing.Image.FromFile(System.IO.Path.GetFullPath(FilePath));
                    // Keeps the aspect ratio at the configured height. A 1200x800 original has
                    // ratio 1.5, so with ThumbnailHeight 80 the thumbnail is 120x80; the width is
                    // truncated by the int cast.
                    double ratio = ((double)origImage.Width) / origImage.Height;
                    int newHeight = int.Parse(System.Web.Configuration.WebConfigurationManager.AppSettings["ThumbnailHeight"]);
                    int newWidth = (int)(newHeight * ratio);
                    using System.Drawing.Image thumbnail = origImage.GetThumbnailImage(newWidth, newHeight, null, System.IntPtr.Zero);
                    thumbnail.Save(System.IO.Path.GetFullPath(path));
                }
                catch { }
            }
        }
    }
    #endregion
    /// <summary>
    /// Returns an object that matches the ID if that object exists, otherwise returns null.
    /// </summary>
    public Upload DBFind(int ID)
    {
        return DBFind<Upload>(ID);
    }

    /// <summary>
    /// Returns all the objects that fit the specified criteria, or an empty array.
    /// </summary>
    public Upload[] DBFind(string whereClause, string orderByClause, params MySqlParameter[] sqlParams)
    {
        return DBFind<Upload>(whereClause, orderByClause, sqlParams);
    }
    public List<Upload> DBFindList(string whereClause, string orderByClause, params MySqlParameter[] sqlParams)
    {
        return DBFindList<Upload>(whereClause, orderByClause, sqlParams);
    }
    /// <summary>
    /// Converts the array of mysqlobjects to an array of this object type
    /// </summary>
    public Upload[] Cast(MySqlObject[] array)
    {
        return base.Cast<Upload>(array);
    }
    /// <summary>
    /// Converts an array of Uploads to an array of Photos
    /// </summary>
    public Photo[] Convert(MySqlObject[] array)
    {
        // Non-Upload elements are skipped. Each Photo copies the byline, description, hash and
        // client path.
        List<Photo> l = new List<Photo>();
        PelsatecUser curUser = null;
        foreach (MySqlObject o in array)
        {
            if (o is Upload)
            {
                Upload u = (Upload)o;
                Photo p = new Photo();
                p.By = u.ByLine;
                p.Caption = u.Description;
                // The Photo receives the client-side path, not the stored server Filename.
                p.Filename = u.ClientPath;
                p.ImageHash = u.ImageHash;
                // Loads the user again only when UserID changes from the previous upload, so
                // consecutive uploads by the same user share one lookup. If the user is not found,
                // From stays unset.
                if (curUser == null || curUser.UserID != u.UserID)
                {
                    curUser = new PelsatecUser().DBFind(u.UserID);
                }
                if (curUser != null)
                {
                    p.From = curUser.PublicName;
                }
                l.Add(p);
            }
        }
        return l.ToArray();
    }
    public Upload Find(int userID, string fileName)
    {
        // Compares file names case-insensitively and leaves out blocked rows.
        string whereClause = "WHERE UserID = ?userID AND lower(fileName) = lower(?fileName) AND (Blocked is NULL OR !Blocked)";
        string orderBy = string.Empty;

        MySqlParameter[] parms = new MySqlParameter[2];
        parms[0] = new MySqlParameter("?userID", userID);
        parms[1] = new MySqlParameter("?fileName", fileName);

        Upload[] a = this.DBFind(whereClause, orderBy, parms);
        // Returns null unless exactly one row matches, so two matching rows also give null.
        if (a.Length == 1) return a[0];
        return null;
    }
    public Upload[] Find(int userID, System.DateTime onDate)
    {
        // DATE() compares only the calendar day. Results are ordered oldest first.
        string whereClause = "WHERE UserID = ?userID AND DATE(UploadDate) = DATE(?onDate) AND (Blocked is NULL OR !Blocked)";
        string orderBy = "ORDER BY UploadDate";
        MySqlParameter[] parms = new MySqlParameter[2];
        parms[0] = new MySqlParameter("?userID", userID);
        parms[1] = new MySqlParameter("?onDate", onDate);
        return this.DBFind(whereClause, orderBy, parms);
    }
    public string GetUniqueFileName(string path)
    {
        // Creates the user's folder under path if needed. Only the file name with its extension is
        // returned, not the folder.
        string userDir = path + "\\" + UserID.ToString();
        if (!System.IO.Directory.Exists(userDir))
            System.IO.Directory.CreateDirectory(userDir);

        // Keeps the client file's extension including the dot, for example ".jpg". A client path
        // without a dot makes Substring throw.
        string extension = ClientPath.Substring(ClientPath.LastIndexOf('.'));
        System.Random r = new System.Random();
        string fileName = string.Empty;
        string fullName = string.Empty;
        // Keeps drawing names until one does not exist in the user's folder.
        while (fullName == string.Empty || System.IO.File.Exists(fullName))
        {
            fileName = string.Empty;
            while (fileName.Length < 15)
            {
                // Appends the text of NextDouble values with dots and minus signs removed until
                // there are at least 15 characters, then cuts the result to exactly 15.
                fileName += r.NextDouble().ToString().Replace(".", "").Replace("-", "");
            }
            fileName = fileName.Substring(0, 15);
            fullName = userDir + "\\" + fileName + extension;
        }
        return fileName + extension;
    }
    public void SetImageHash()
    {
        // Cleared first, so any failure below leaves ImageHash empty.
        ImageHash = string.Empty;
        System.Drawing.Image img = null;
        try
        {
            // Reads the file at FilePath, so RepositoryPath, UserID and Filename must already be
            // set.
            using (System.IO.FileStream fs = new System.IO.FileStream(FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                img = System.Drawing.Image.FromStream(fs);

                // Get the image's bytes - not exact science, but good enough. The image needs its
                // stream until the bitmap is made from it.
                using System.Drawing.Bitmap b = new System.Drawing.Bitmap(img);
                // The Bitmap already holds its own pixel copy, so the stream can be closed before
                // the pixels are read.
                fs.Close();
                // One byte per pixel, width times height in all, each taken from the pixel's ARGB
                // value modulo 255. Equal pixel data yields an equal ImageHash, which
                // FindDuplicates and CountDuplicates group on per user.
                byte[] bytes = new byte[b.Height * b.Width];
                int idx = 0;
                for (int y = 0; y < b.Height; y++)
                {
                    for (int x = 0; x < b.Width; x++)
                    {
                        bytes[idx++] = (byte)(b.GetPixel(x, y).ToArgb() % 255);
                    }
                }

                ImageHash = EasyEncryption.HashBytes(bytes);
            }
        }
        catch { }
        finally
        {
            if (img != null)
                img.Dispose();
        }
    }
    /// <summary>
    /// Returns a set of Uploads from the specified user in reverse chronological order.
    /// </summary>
    /// <param name="limit">The maximum number of Upload objects to return.</param>
    public IEnumerable<Upload> DBFindRecentFrom(PelsatecUser user, int limit)
    {
        return DBFindRecentFrom(user.UserID, limit);
    }
    public IEnumerable<Upload> DBFindRecentFrom(int userID, int limit)
    {
        string whereClause = "WHERE UserID = ?userID AND (Blocked is NULL OR !Blocked)";
        // Newest first by UploadID rather than by upload date. The integer limit is written
        // straight into the clause.
        string orderByClause = " ORDER BY UploadID DESC LIMIT " + limit.ToString();
        MySqlParameter[] parms = new MySqlParameter[1];
        parms[0] = new MySqlParameter("?userID", userID);
        return this.DBFind(whereClause, orderByClause, parms);
    }
    /// <summary>
    /// Returns a random set of Uploads from the specified user.
    /// </summary>
    /// <param name="limit">The maximum number of Upload objects to return.</param>
    public IEnumerable<Upload> DBFindRandomFrom(PelsatecUser user, int limit)
    {
        string whereClause = "WHERE UserID = ?userID AND (Blocked is NULL OR !Blocked)";
        string orderByClause = " ";
        MySqlParameter[] parms = new MySqlParameter[1];
        parms[0] = new MySqlParameter("?userID", user.UserID);
        // Loads every non-blocked upload of the user, then samples from them in memory.
        List<Upload> uploads = DBFindList(whereClause, orderByClause, parms);

        // When the user has no more uploads than the limit, the whole list is returned in database
        // order.
        if (uploads.Count <= limit)
            return uploads;

        System.Random rand = new System.Random();
        List<Upload> rval = new List<Upload>();
        // Draws without repeats, because each chosen item is removed from the pool. With 10
        // uploads and a limit of 3, the draws come from 10, then 9, then 8 remaining items.
        while (rval.Count < limit)
        {
            int choice = rand.Next(0, uploads.Count);
            rval.Add(uploads[choice]);
            uploads.RemoveAt(choice);
        }

        return rval;
    }
    #region Upload Stats
    /// <summary>
    /// Returns the Upload Count (in UploadCount), Last Upload Date (in LastUploadDate) for the user associated with this upload, with details restricted by 
    /// the specified userID (usually current user logged in).
    /// </summary>
    public void GetUploadStats(int forUserID, ref int UploadCount, ref System.DateTime LastUploadDate)
    {
        // Only forUserID is used, not this object's fields. The count includes blocked uploads,
        // while the latest date leaves them out.
        UploadCount = (int)DBCount("WHERE UserID = ?usr", new MySqlParameter("?usr", forUserID));
        object lastUploadDateObj = DBSelectScalar("SELECT MAX(UploadDate) FROM Upload WHERE UserID = ?usr AND (Blocked is NULL OR !Blocked)", new MySqlParameter("?usr", forUserID));
        // A user with no uploads gets NULL from MAX, so LastUploadDate keeps the value the caller
        // passed in.
        if (!(lastUploadDateObj is System.DBNull))
            LastUploadDate = (System.DateTime)lastUploadDateObj;
    }
    #endregion
    #region GetDaysWithUploads
    /// <summary>
    /// Returns the days that have uploads from users of the given account type in the given month and year.
    /// </summary>
    public List<System.DateTime> GetDaysWithUploads(System.DateTime duringMonthOf, int accountType)
    {
        List<System.DateTime> rval = new List<System.DateTime>();

        // Joins to the user table to filter on UserType, and returns each matching calendar day
        // once, in ascending order.
        string sql = "SELECT DISTINCT DATE(uploadDate) FROM upload INNER JOIN user ON user.UserID = upload.UserID " +
                     " WHERE UserType=?usrType AND YEAR(uploadDate) = ?year AND MONTH(uploaddate) = ?month" +
                     " AND (Blocked is NULL OR !Blocked)" +
                     " ORDER BY DATE(uploadDate)";
        MySqlConnection conn = GetConnection();
        MySqlCommand cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.Add(new MySqlParameter("?usrType", accountType));
        cmd.Parameters.Add(new MySqlParameter("?year", duringMonthOf.Year));
        cmd.Parameters.Add(new MySqlParameter("?month", duringMonthOf.Month));
        try
        {
            conn.Open();
            System.Data.Common.DbDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                rval.Add(reader.GetDateTime(0));
            }
            return rval;
        }
        catch (MySqlException)
        {
            // Only MySqlException is replaced by this generic error; other exceptions pass through
            // unchanged. The finally block closes the connection on every path.
            throw new System.ApplicationException("Data error.");
        }
        finally
        {
            conn.Close();
        }
    }
    #endregion
    #region Utility functions
    /// <summary>
    /// Returns an ImageButton that is a link to the url with a specified ToolTip
    /// 
    /// By default, the height is 50px;
    /// </summary>
    public System.Web.UI.Control GetImageButton(string Url, string toolTipPrefix)
    {
        // 50 px is below the 85 px threshold in the overload, so the default button shows the
        // thumbnail.
        return GetImageButton(Url, toolTipPrefix, System.Web.UI.WebControls.Unit.Pixel(50));
    }
    public System.Web.UI.Control GetImageButton(string Url, string toolTipPrefix, System.Web.UI.WebControls.Unit height)
    {
        System.Web.UI.WebControls.ImageButton ib = new System.Web.UI.WebControls.ImageButton();
        // Heights below 85 px use ThumbnailURL, which may generate the thumbnail; taller buttons
        // use the full-size FileURL.
        ib.ImageUrl = ((height.Value < 85) ? ThumbnailURL : FileURL);
        // Without a target URL the button is disabled and gets a white border instead of a blue
        // one.
        if (Url == null || Url == string.Empty)
        {
            ib.BorderColor = System.Drawing.Color.White;
            ib.Enabled = false;
        }
        else
        {
            ib.BorderColor = System.Drawing.Color.Blue;            
            // Appends UploadID with & when the URL already has a query, so "view.aspx?x=1" becomes
            // "view.aspx?x=1&UploadID=42".
            ib.PostBackUrl = Url + (Url.Contains("?") ? "&" : "?") + "UploadID=" + UploadID.ToString();
        }
        ib.BorderStyle = System.Web.UI.WebControls.BorderStyle.Solid;
        ib.BorderWidth = System.Web.UI.WebControls.Unit.Pixel(3);
        ib.Height = height;
        // Example: Description "Sunset", ByLine "B" and prefix "Next: " give "Next: Sunset\nby B".
        // With an empty description the result is "Next: photo by B".
        ib.ToolTip = Description;
        if (ByLine != string.Empty && Description != string.Empty)
            ib.ToolTip += "\n";
        if (ByLine != string.Empty)
            ib.ToolTip += "by " + ByLine;
        if (Description == string.Empty && toolTipPrefix != string.Empty)
            ib.ToolTip = "photo " + ib.ToolTip;
        ib.ToolTip = toolTipPrefix + ib.ToolTip;
        return ib;
    }
    /// <summary>
    /// Returns the ID of the Upload object that occurs before this object in the database.
    /// </summary>
    public int GetPreviousID()
    {
        // Finds the same user's nearest lower non-blocked UploadID.
        string whereClause = "WHERE UserID = ?userID AND UploadID < ?uploadID AND (Blocked is NULL OR !Blocked)";
        string orderBy = "ORDER BY UploadID DESC LIMIT 1";
        MySqlParameter[] parms = new MySqlParameter[2];
        parms[0] = new MySqlParameter("?userID", UserID);
        parms[1] = new MySqlParameter("?uploadID", UploadID);
        Upload[] ul = DBFind(whereClause, orderBy, parms);
        foreach (Upload u in ul)
        {
            return u.UploadID;
        }
        // When no earlier upload exists, the object's own ID is returned, so the first item points
        // to itself.
        return UploadID;
    }
    /// <summary>
    /// Returns the ID of the Upload object that occurs after this object in the database.
    /// </summary>
    public int GetNextID()
    {
        // Finds the same user's nearest higher non-blocked UploadID.
        string whereClause = "WHERE UserID = ?userID AND UploadID > ?uploadID AND (Blocked is NULL OR !Blocked)";
        string orderBy = "ORDER BY UploadID LIMIT 1";
        MySqlParameter[] parms = new MySqlParameter[2];
        parms[0] = new MySqlParameter("?userID", UserID);
        parms[1] = new MySqlParameter("?uploadID", UploadID);
        Upload[] ul = DBFind(whereClause, orderBy, parms);
        foreach (Upload u in ul)
        {
            return u.UploadID;
        }
        // When no later upload exists, the object's own ID is returned, so the last item points to
        // itself.
        return UploadID;
    }
    public override void DBSave()
    {
        // The row is written before any cleanup, so the blocked flag is stored even if a later
        // file deletion throws.
        base.DBSave();
        if (Blocked)
        {
            // Remove any image files
            if (System.IO.File.Exists(FilePath))
                System.IO.File.Delete(FilePath);
            // The original is deleted first, so reading ThumbnailPath here cannot regenerate a
            // thumbnail from it.
            if (System.IO.File.Exists(ThumbnailPath))
                System.IO.File.Delete(ThumbnailPath);
            // Remove any download records
            new Download().Execute("DELETE FROM Download WHERE Filename = ?filename", new MySqlParameter("?filename", Filename));
        }
    }
    public override void DBDelete()
    {
        // The files go first, and the thumbnail check follows the original's deletion for the same
        // reason as in DBSave. An exception from File.Delete stops the method before the row is
        // removed.
        if (System.IO.File.Exists(FilePath))
            System.IO.File.Delete(FilePath);
        if (System.IO.File.Exists(ThumbnailPath))
            System.IO.File.Delete(ThumbnailPath);
        base.DBDelete();
    }
    public System.Web.UI.WebControls.Image GetImage(int height)
    {
        System.Web.UI.WebControls.Image img = new System.Web.UI.WebControls.Image();
        // This method switches to the thumbnail below 100 px, while GetImageButton switches below
        // 85 px.
        if (height < 100)
            img.ImageUrl = ThumbnailURL;
        else
            img.ImageUrl = FileURL;
        img.Height = System.Web.UI.WebControls.Unit.Pixel(height);
        return img;
    }
    public bool SomeAreBlocked(int userID)
    {
        // Counts only blocked uploads dated within the last 14 days of the database server's
        // current date.
        string whereClause = "WHERE UserID = ?userid AND Blocked AND " +
                            " UploadDate > DATE_SUB(CURDATE(), INTERVAL 14 DAY)";

        return (DBCount(whereClause, new MySqlParameter("?userid", userID)) > 0);
    }
    /// <summary>
    /// Returns a DataTable containing up to 10 Upload records that have duplicates.
    /// </summary>
    public System.Data.DataTable FindDuplicates()
    {
        // Groups by user and non-empty hash and keeps groups with more than one row. Each returned
        // row holds one group's email address, user, hash and count, up to 10 groups.
        return DBFindTable(@"
            SELECT MAX(SU.EmailAddress) AS EmailAddress, U.UserID, U.ImageHash, Count(*) AS Cnt 
            FROM Upload U 
            INNER JOIN User SU on U.UserID = SU.UserID
            WHERE U.ImageHash IS NOT NULL and U.ImageHash != ''
            GROUP BY UserID, ImageHash 
            HAVING Count(*) > 1
            LIMIT 10
            ");
    }
    /// <summary>
    /// Returns the number of Upload records that have duplicates.
    /// </summary>
    public long CountDuplicates()
    {
        // Counts the same groups as FindDuplicates, without the 10-row limit. MySQL returns COUNT
        // as a 64-bit integer, hence the long cast.
        return (long)DBSelectScalar(@"
            SELECT count(*) FROM (
                SELECT MAX(SU.EmailAddress) AS EmailAddress, U.UserID, U.ImageHash, Count(*) AS Cnt 
                FROM Upload U 
                INNER JOIN User SU on U.UserID = SU.UserID
                WHERE U.ImageHash IS NOT NULL and U.ImageHash != ''
                GROUP BY UserID, ImageHash 
                HAVING Count(*) > 1
            ) AS Dups
            ");
    }
    /// <summary>
    /// Returns the number of uploads that have NOT been censored.
    /// </summary>
    public long CountUncensored()
    {
        // Counts uploads whose ID is above SettingTable's UploadReviewID. MySQL rejects this
        // scalar subquery if SettingTable holds more than one row.
        return (long)DBSelectScalar(@"
            SELECT count(*)
            FROM Upload
            WHERE UploadID > (SELECT UploadReviewID FROM SettingTable)
        ");
    }
    #endregion
}
