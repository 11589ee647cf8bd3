/// <summary>
/// Carries one entry of a user's connection or theme list: the other user's name, ID, photo count
/// and two sample strings, plus a Subscription for each direction. The static getters build these
/// lists through Subscription's FindConnections and FindThemes, and compare orders them by the
/// other user's name. IsReceiving and IsSending read and write flags on the held Subscription
/// objects, and setting either one saves to the database at once.
/// </summary>
public class Conn
{
    private int userID;
    private string otherUserName;
    private int otherUserID;
    private int otherUserPhotoCount;
    private string randomSample1;
    private string randomSample2;
    private Subscription receiving;
    private Subscription sending;

    /// <summary>
    /// Culture-aware comparison of OtherUserName, where a null name sorts before any other; the
    /// signature fits Comparison&lt;Conn&gt;, so it can be passed to Array.Sort.
    /// </summary>
    public static int compare(Conn c1, Conn c2)
    {
        return string.Compare(c1.otherUserName, c2.otherUserName);
    }

    public static Conn[] getConnections(int userID)
    {
        return new Subscription().FindConnections(userID);
    }
    public static Conn[] getThemes(int userID)
    {
        return new Subscription().FindThemes(userID);
    }

    public Conn()
    {

    }


    public int UserID
    {
        get
        {
            return userID;
        }
        set
        {
            userID = value;
        }
    }
    public string OtherUserName
    {
        get
        {
            return otherUserName;
        }
        set
        {
            otherUserName = value;
        }
    }

    public int OtherUserID
    {
        get
        {
            return otherUserID;
        }
        set
        {
            otherUserID = value;
        }
    }
    public int OtherUserPhotoCount
    {
        get
        {
            return otherUserPhotoCount;
        }
        set
        {
            otherUserPhotoCount = value;
        }
    }
    public string RandomSample1
    {
        get
        {
            return randomSample1;
        }
        set
        {
            randomSample1 = value;
        }
    }
    public string RandomSample2
    {
        get
        {
            return randomSample2;
        }
        set
        {
            randomSample2 = value;
        }
    }

    public bool IsReceiving
    {
        get
        {
            // Reads false when no receiving subscription is attached, so a Conn without one counts
            // as not receiving.
            return Receiving != null && Receiving.OKSubscriber;
        }
        set
        {
            // With no Receiving subscription the assignment is dropped silently. Otherwise the
            // flag is written and DBSave runs immediately, so every set is a database write; the
            // Sending side below works the same way.
            if (Receiving != null )
            {
                Receiving.OKSubscriber = value;
                Receiving.DBSave();
            }
        }
    }

    public Subscription Receiving
    {
        get
        {
            return receiving;
        }
        set
        {
            receiving = value;
        }
    }

    public bool IsSending
    {
        get
        {
            return Sending != null && Sending.OKPublisher;
        }
        set
        {
            if (Sending != null )
            {
                Sending.OKPublisher = value;
                Sending.DBSave();
            }
        }
    }

    public Subscription Sending
    {
        get
        {
            return sending;
        }
        set
        {
            sending = value;
        }
    }

}
