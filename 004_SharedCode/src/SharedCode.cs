/*
 * Defines the database record types built on MySqlObject (capabilities, auth codes, pre-free
 * emails, downloads and user roles), plus a plain publishing-set holder and an MD5 hex hashing
 * helper. Each record class registers its key column in the constructor. Each exposes its columns
 * as properties that read and write through GetProperty/SetProperty with a default value, and
 * wraps the generic DBFind/DBFindList in typed versions so callers get concrete arrays and lists.
 * AuthCode links claims to AuthCodeUse rows and, when a code is shared, creates Subscription rows
 * between claimants. Download records which file a subscriber received from a publisher on which
 * day, and picks new files through PhotoDB using a PublishingSet.
 */
using System;
using System.Net.Mail;
using System.Text;
using System.Collections.Generic;
using System.Web;
using renneTo;
using MySql.Data;
using MySql.Data.MySqlClient;
using System.Security.Cryptography;

public class Capability : MySqlObject
{
    /// <summary>
    /// The key is composite: a row is identified by Name and UserType together, so the same
    /// capability name may appear once per user type.
    /// </summary>
    public Capability ()
    {
        RegisterPKProperty ("Name");
        RegisterPKProperty ("UserType");
        // Only Email gets an explicit starting value here; Name and UserType fall back to the
        // defaults given to GetProperty ("" and -1) until they are set.
        Email = "";
    }
    public string Name
    {
        get { return (string)GetProperty (""); }
        set { SetProperty ("", value, System.Reflection.MethodBase.GetCurrentMethod ()); }
    }
    public int UserType
    {
        get { return (int)GetProperty(-1); }
        set { SetProperty(value, System.Reflection.MethodBase.GetCurrentMethod()); }
    }
    public string Email
    {
        get { return (string)GetProperty (""); }
        set { SetProperty ("", value, System.Reflection.MethodBase.GetCurrentMethod ()); }
    }
    public Capability DBFind (int ID) { return DBFind<Capability> (ID); }
    public Capability[] DBFind (string whereClause, string orderByClause, params MySqlParameter[] sqlParams) { return DBFind<Capability> (whereClause, orderByClause, sqlParams); }
    public List<Capability> DBFindList(string whereClause, string orderByClause, params MySqlParameter[] sqlParams) { return DBFindList<Capability>(whereClause, orderByClause, sqlParams); }

}
public class AuthCode : MySqlObject
{
    public AuthCode ()
    {
        // CodeID is the identity column, and it starts at 0. GetAuthCode returns such a blank
        // instance when no single match exists, so CodeID == 0 is how callers can tell that no
        // code was found.
        RegisterIDProperty ("CodeID");
        CodeID = 0;
        Code = "";
        ResellerID = 0;
        DateCreated = DateTime.Today;
        Months = 0;
        // DateTime.MinValue marks a code as never claimed; GetExpiration and ClaimedBy both test
        // for this exact value.
        DateClaimed = DateTime.MinValue;
        UserID = 0;
        Printed = false;
    }
    public int CodeID
    {
        get { return (int)GetProperty (0); }
        set { SetProperty (value, System.Reflection.MethodBase.GetCurrentMethod ()); }
    }
    public string Code
    {
        get { return (string)GetProperty (""); }
        set { SetProperty ("", value, System.Reflection.MethodBase.GetCurrentMethod ()); }
    }
    public int ResellerID
    {
        get { return (int)GetProperty (0); }
        set { SetProperty (value, System.Reflection.MethodBase.GetCurrentMethod ()); }
    }
    public DateTime DateCreated
    {
        get { return (DateTime)GetProperty (DateTime.MinValue); }
        set { SetProperty (value, System.Reflection.MethodBase.GetCurrentMethod ()); }
    }
    public int Months
    {
        get { return (int)GetProperty (0); }
        set { SetProperty (value, System.Reflection.MethodBase.GetCurrentMethod ()); }
    }
    public DateTime DateClaimed
    {
        get { return (DateTime)GetProperty (DateTime.MinValue); }
        set { SetProperty (value, System.Reflection.MethodBase.GetCurrentMethod ()); }
    }
    public int UserID
    {
        get { return (int)GetProperty (0); }
        set { SetProperty (value, System.Reflection.MethodBase.GetCurrentMethod ()); }
    }
    public bool Printed
    {
        get { return (bool)GetProperty (false); }
        set { SetProperty (value, System.Reflection.MethodBase.GetCurrentMethod ()); }
    }
    public AuthCode DBFind (int ID) { return DBFind<AuthCode> (ID); }
    public AuthCode[] DBFind (string whereClause, string orderByClause, params MySqlParameter[] sqlParams) { return DBFind<AuthCode> (whereClause, orderByClause, sqlParams); }
    public List<AuthCode> DBFindList(string whereClause, string orderByClause, params MySqlParameter[] sqlParams) { return DBFindList<AuthCode>(whereClause, orderByClause, sqlParams); }
    
    /// <summary>
    /// Matches the code case-insensitively by lowering both sides in SQL. Zero matches and
    /// duplicate matches are handled the same way: both return a fresh unsaved AuthCode rather than
    /// null.
    /// </summary>
    public static AuthCode GetAuthCode (string code)
    {
        AuthCode ac = new AuthCode ();
        string whereClause = "WHERE lower(Code) = lower(?findCode)";
        string orderByClause = "";
        AuthCode[] acList = ac.DBFind (whereClause, orderByClause, new MySqlParameter ("?findCode", code));
        if (acList.Length != 1) return new AuthCode ();
        return acList[0];
    }
    /// <summary>
    /// Returns the last day of the month that lies Months months after the claim month. For a code
    /// claimed on the 10th of month m with Months = 3, AddMonths(4) lands on the 10th of month m+4,
    /// and subtracting 10 days gives the last day of month m+3. If AddMonths clamps a 31st to a
    /// 30th, subtracting that day number still lands on the previous month's end. An unclaimed code
    /// yields MinValue.
    /// </summary>
    public DateTime GetExpiration()
    {
        if (DateClaimed == DateTime.MinValue) return DateTime.MinValue;
        DateTime expiration = (DateClaimed.AddMonths(Months+1));
        expiration = expiration.AddDays(-expiration.Day);
        return expiration;
    }
    /// <summary>
    /// Counts AuthCodeUse rows for this user and this code; any count above zero means this user
    /// already redeemed it.
    /// </summary>
    public bool AlreadyClaimedBy(PelsatecUser user)
    {
        AuthCodeUse acu = new AuthCodeUse();
        string whereClause = "WHERE UserID = ?userID AND AuthCodeID = ?authCode";
        return acu.DBCount(whereClause, new MySqlParameter("?userID", user.UserID), new MySqlParameter("?authCode", CodeID)) > 0;
    }
    /// <summary>
    /// The first claimant stamps today's date and their UserID on the code itself and records an
    /// AuthCodeUse row. A later, different claimant leaves the code row unchanged but gets an
    /// AuthCodeUse row too. A repeat claim by someone already recorded does nothing.
    /// </summary>
    public void ClaimedBy (PelsatecUser user)
    {
        if (DateClaimed == DateTime.MinValue)
        {
            DateClaimed = DateTime.Today;
            UserID = user.UserID;
            // The code row is saved before the use row, so CodeID is the existing key that
            // AuthCodeUse.AuthCodeID refers to.
            DBSave ();
            AuthCodeUse acu = new AuthCodeUse ();
            acu.UserID = user.UserID;
            acu.AuthCodeID = CodeID;
            acu.DBSave ();
        }
        else
        {
            if (!AlreadyClaimedBy(user))
            {
                AuthCodeUse acu = new AuthCodeUse();
                string whereClause = "WHERE AuthCodeID = ?findCode";
                // For every earlier claimant, a subscription is set up with the earlier user as
                // publisher and the new user as subscriber. Each side's OK flag comes from that
                // user's DefaultAcceptSubscriptions. Only this one direction is created here.
                foreach (AuthCodeUse existingUser in acu.DBFind(whereClause, "", new MySqlParameter("?findCode", CodeID)))
                {
                    PelsatecUser existing = new PelsatecUser().DBFind(existingUser.UserID);
                    Subscription sub = new Subscription();
                    sub.PublisherID = existing.UserID;
                    sub.OKPublisher = existing.DefaultAcceptSubscriptions;
                    sub.SubscriberID = user.UserID;
                    sub.OKSubscriber = user.DefaultAcceptSubscriptions;
                    sub.AssureExistance();
                }
                {
                    // The new claimant's use row is written after the subscriptions, so the loop
                    // above never pairs the user with themselves.
                    AuthCodeUse newUser = new AuthCodeUse();
                    newUser.UserID = user.UserID;
                    newUser.AuthCodeID = CodeID;
                    newUser.DBSave();
                }
            }
        }
    }
}
public class PreFree : MySqlObject
{
    public PreFree ()
    {
        RegisterIDProperty ("ID");
        ID = 0;
        Email = "";
    }
    public int ID
    {
        get { return (int)GetProperty (0); }
        set { SetProperty (value, System.Reflection.MethodBase.GetCurrentMethod ()); }
    }
    public string Email
    {
        get { return (string)GetProperty (""); }
        set { SetProperty ("", value, System.Reflection.MethodBase.GetCurrentMethod ()); }
    }
    public PreFree DBFind (int ID) { return DBFind<PreFree> (ID); }
    public PreFree[] DBFind (string whereClause, string orderByClause, params MySqlParameter[] sqlParams) { return DBFind<PreFree> (whereClause, orderByClause, sqlParams); }
    public List<PreFree> DBFindList(string whereClause, string orderByClause, params MySqlParameter[] sqlParams) { return DBFindList<PreFree>(whereClause, orderByClause, sqlParams); }

}

public class Download : MySqlObject
{
    //Add a constructor to avoid misusing this class
    //This constructor allows to create a descendant class that
    //will call the proper constructor with the connectionstring
    //to avoid building it for each single instance.
    public Download() { Init(); }
    /// <summary>
    /// Sets ConnectionString after Init so this instance uses the given connection instead of the
    /// one the parameterless constructor leaves in place.
    /// </summary>
    public Download(string connStr)
    {
        Init();
        ConnectionString = connStr;
    }
    private void Init()
    {
        RegisterIDProperty("DownloadID");
    }

    public int DownloadID
    {
        get
        {
            return (int)GetProperty(0);
        }
        set
        {
            SetProperty(value, System.Reflection.MethodBase.GetCurrentMethod());
        }
    }

    public int SubscriberID
    {
        get
        {
            return (int)GetProperty(0);
        }
        set
        {
            SetProperty(value, System.Reflection.MethodBase.GetCurrentMethod());
        }
    }

    public int PublisherID
    {
        get
        {
            return (int)GetProperty(0);
        }
        set
        {
            SetProperty(value, System.Reflection.MethodBase.GetCurrentMethod());
        }
    }

    public string Filename
    {
        get
        {
            return (string)GetProperty("");
        }
        set
        {
            SetProperty("", value, System.Reflection.MethodBase.GetCurrentMethod());
        }
    }

    public DateTime DownloadDate
    {
        get
        {
            return (DateTime)GetProperty(DateTime.MinValue);
        }
        set
        {
            SetProperty(value, System.Reflection.MethodBase.GetCurrentMethod());
        }
    }
    public Download DBFind(int ID) { return DBFind<Download>(ID); }
    public Download[] DBFind(string whereClause, string orderByClause, params MySqlParameter[] sqlParams) { return DBFind<Download>(whereClause, orderByClause, sqlParams); }
    public List<Download> DBFindList(string whereClause, string orderByClause, params MySqlParameter[] sqlParams) { return DBFindList<Download>(whereClause, orderByClause, sqlParams); }

    /// <summary>
    /// The date limit is today minus (daysBack - 1), so the window includes today. With daysBack =
    /// 1 only today's rows match; with daysBack = 7 the window is today and the six days before it.
    /// Newest rows come first.
    /// </summary>
    public List<Download> GetCurrentDownloads(int userID, int daysBack)
    {
        string queryString = "WHERE SubscriberID = ?userID AND DownloadDate >=?dateLimit";
        string orderString = "ORDER BY DownloadDate DESC";

        return DBFindList(queryString, orderString, new MySqlParameter("?userID", userID), new MySqlParameter("?dateLimit", DateTime.Today.AddDays(-daysBack + 1)));
    }

    /// <summary>
    /// Returns null without saving anything when the set's publisher cannot be loaded or PhotoDB
    /// finds no file for this subscriber. Otherwise it saves and returns a row dated today.
    /// </summary>
    public Download AddRandomDownload(PublishingSet SetToUse, int subscriberID)
    {
        Download newDownload = null;
        PelsatecUser publisher = new PelsatecUser().DBFind(SetToUse.PublisherID);
        if (publisher == null)
            return newDownload;

        string filename = new PhotoDB().RandomPhotoFileName(SetToUse, subscriberID);
        if (filename == null)
            return newDownload;

        newDownload = new Download();
        newDownload.DownloadDate = DateTime.Today;
        newDownload.Filename = filename;
        newDownload.PublisherID = SetToUse.PublisherID;
        newDownload.SubscriberID = subscriberID;
        newDownload.DBSave();
        return newDownload;
    }
    //Returns the downloads of the specified publisher's images by other users
    //within the last daysBack days
    public List<Download> GetCurrentDownloadsFromUser(int publisherID, int daysBack)
    {
        // Excludes users downloading their own images. The date test is strictly later than
        // curdate() minus daysBack. Rows are ordered by subscriber and then date, so each
        // subscriber's downloads come out grouped.
        string queryString = "WHERE publisherID = ?publisher"
            + " AND publisherID != subscriberID"
            + " AND downloadDate > Date_Sub(curdate(), INTERVAL ?daysBack DAY)";
        string orderString = "ORDER BY subscriberID,DownloadDate";

        return DBFindList(queryString, orderString, new MySqlParameter("?publisher", publisherID), new MySqlParameter("?daysBack", daysBack));
    }
}
/// <summary>
/// Plain in-memory pair of a publisher and the PhotoSet category to draw from, passed to
/// PhotoDB.RandomPhotoFileName. It is not a database record.
/// </summary>
public class PublishingSet
{
    public PublishingSet() { }
    public PublishingSet(int publisher, PhotoSet s)
    {
        PublisherID = publisher;
        Set = s;
    }
    public enum PhotoSet { Unseen, SeenInCycle, NotSeenInCycle };
    private int publisherID;

    public int PublisherID
    {
        get { return publisherID; }
        set { publisherID = value; }
    }
    private PhotoSet set;

    public PhotoSet Set
    {
        get { return set; }
        set { set = value; }
    }
}
public class EasyEncryption
{
    public EasyEncryption()
    {
    }
    /* HashString
     * Input    :string to hash
     * Output   :MD5 hash
     * Summary  : This function converts a string to a MD5 one way hash. The return value cannot be dehashed, and should
     * be used for password checking or storing password hashes in the database.
     * Example  :sNewPassword = EasyEncryption.HashString("funwwwwww");
     */
    public static string HashString(string val)
    {
        MD5CryptoServiceProvider x = new MD5CryptoServiceProvider();
        // Encoding.ASCII turns each non-ASCII character into '?', so strings that differ only in
        // such characters produce the same hash.
        byte[] bs = System.Text.Encoding.ASCII.GetBytes(val);
        bs = x.ComputeHash(bs);
        // BitConverter.ToString renders the 16 hash bytes as uppercase hex pairs joined by
        // hyphens, a 47-character string; stored hashes must be compared in that same form.
        return System.BitConverter.ToString(bs);
    }
    /// <summary>
    /// Same output format as HashString, but hashes the raw bytes directly, so no text encoding
    /// step can change the input.
    /// </summary>
    public static string HashBytes(byte[] val)
    {
        MD5CryptoServiceProvider x = new MD5CryptoServiceProvider();
        byte[] bs = x.ComputeHash(val);
        return System.BitConverter.ToString(bs);
    }
}
public class PelsatecUser_Roles : MySqlObject
{
    /// <summary>
    /// Maps to the User_Roles table and registers no ID or key property, so this class is only read
    /// through DBFind here.
    /// </summary>
    public PelsatecUser_Roles()
    {
        TableName = "User_Roles";
    }

    public int UserID
    {
        get
        {
            return (int)GetProperty(0);
        }
        set
        {
            SetProperty(value, System.Reflection.MethodBase.GetCurrentMethod());
        }
    }

    public string Role_Name
    {
        get
        {
            return (string)GetProperty(string.Empty);
        }
        set
        {
            SetProperty(string.Empty, value, System.Reflection.MethodBase.GetCurrentMethod());
        }
    }

    public PelsatecUser_Roles[] DBFind(string whereClause, string orderByClause, params MySqlParameter[] sqlParams) { return DBFind<PelsatecUser_Roles>(whereClause, orderByClause, sqlParams); }
    public List<PelsatecUser_Roles> DBFindList(string whereClause, string orderByClause, params MySqlParameter[] sqlParams) { return DBFindList<PelsatecUser_Roles>(whereClause, orderByClause, sqlParams); }
    /// <summary>
    /// Returns role names in the order the database returns the rows, with no sorting. A user with
    /// no roles gets an empty list, never null.
    /// </summary>
    public List<string> FindUserRoles(int userID)
    {
        List<string> roleList = new List<string>();
        string whereClause = "WHERE UserID = ?userID";
        string orderByClause = "";
        foreach (PelsatecUser_Roles user_role in DBFind(whereClause, orderByClause, new MySqlParameter("?userID", userID)))
        {
            roleList.Add(user_role.Role_Name);
        }
        return roleList;

    }
}
