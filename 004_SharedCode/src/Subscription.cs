/*
 * Maps a subscription row onto MySqlObject. Each row links a subscriber user to a publisher user
 * and carries two approval flags, a priority flag and an only-once flag. Every query goes through
 * the inherited DBFind, DBCount, Execute or DBSave with ?-named MySqlParameters. A row whose
 * subscriber and publisher are the same user marks self-subscription and is handled by the
 * self-subscribe methods. FindConnections skips such rows and merges the rows between a pair of
 * users into one Conn. Connect writes both directions between two users, and GetAdvertizers builds
 * unsaved subscriptions to every advertiser user.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using renneTo;
using MySql.Data.MySqlClient;
using System.Web.UI;
using System.Collections;

public class Subscription : MySqlObject
{
    public Subscription()
    {
        Init();
    }

    /// <summary>
    /// Sets ConnectionString after Init, so queries run from this instance use the given
    /// connection.
    /// </summary>
    public Subscription(string connStr)
    {
        Init();
        ConnectionString = connStr;
    }

    /// <summary>
    /// Both constructors run this. A new Subscription starts with IDs 0, an empty address, both OK
    /// flags true and the other flags false.
    /// </summary>
    private void Init()
    {
        RegisterIDProperty("SubscriptionID");
        PublisherID = 0;
        SubscriberID = 0;
        TempEmailAddress = string.Empty;
        OKPublisher = true;
        OKSubscriber = true;
        Priority = false;
        OnlyOnce = false;
    }

	#region Properties

    public int SubscriptionID
    {
        get { return (int) GetProperty(0); }
        set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
    }

	public int PublisherID
	{
		get { return (int) GetProperty(0); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public int SubscriberID
	{
		get { return (int) GetProperty(0); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public string TempEmailAddress
	{
		get { return (string) GetProperty(string.Empty); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public bool OKPublisher
	{
		get { return (bool) GetProperty(false); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public bool OKSubscriber
	{
		get { return (bool) GetProperty(false); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}
	
	public bool Priority
	{
		get { return (bool) GetProperty(false); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	public bool OnlyOnce
	{
		get { return (bool) GetProperty(false); }
		set { SetProperty(value, MethodInfo.GetCurrentMethod()); }
	}

	#endregion

	#region DB Methods
	public Subscription DBFind(int ID)
	{
		return DBFind<Subscription>(ID);
	}

	public Subscription[] DBFind(string whereClause, string orderByClause, params MySqlParameter[] sqlParams)
	{
		return DBFind<Subscription>(whereClause, orderByClause, sqlParams);
	}

	public List<Subscription> DBFindList(string whereClause, string orderByClause, params MySqlParameter[] sqlParams)
	{
		return DBFindList<Subscription>(whereClause, orderByClause, sqlParams);
	}
	#endregion


	/// <summary>
	/// Saves this object only when no row yet links the same subscriber and publisher. An existing
	/// row is left as it is, even if its flags differ.
	/// </summary>
	public void AssureExistance()
	{
		string where = "WHERE SubscriberID = ?chkSubscr and PublisherID = ?chkPubl";

		if (DBCount(where, new MySqlParameter("?chkSubscr", SubscriberID), new MySqlParameter("?chkPubl", PublisherID)) == 0)
		{
			DBSave();
		}
	}

	/// <summary>
	/// Deletes every row for this subscriber and publisher pair, not just the row with this
	/// SubscriptionID.
	/// </summary>
	public void Remove()
	{
		const string sql = "DELETE FROM Subscription WHERE SubscriberID = ?chkSubscr and PublisherID = ?chkPubl";

		Execute(sql, new MySqlParameter("?chkSubscr", SubscriberID), new MySqlParameter("?chkPubl", PublisherID));
	}

	public Subscription[] Find(int subscriberID)
	{
		string where = "where SubscriberID = ?SubscriberID";
		string orderBy = string.Empty;

		return DBFind(where, orderBy, new MySqlParameter("?SubscriberID", subscriberID));
	}

	/// <summary>
	/// Matches rows in either direction, including a self row where both IDs equal the user.
	/// </summary>
	public Subscription[] FindAll(int subscriberOrPublisherID)
	{
		string where = "where SubscriberID = ?userID OR PublisherID = ?userID";
		string orderBy = string.Empty;

		return DBFind(where, orderBy, new MySqlParameter("?userID", subscriberOrPublisherID));
	}

	public Conn[] FindThemes(int subscriberID)
	{
		return FindConnections(subscriberID, true);
	}

	public Conn[] FindConnections(int UserID)
	{
		return FindConnections(UserID, false);
	}
	/// <summary>
	/// Builds one Conn per other user, keyed in the hashtable by that user's ID. The first row met
	/// for a user creates the Conn and loads the name, photo count and two random thumbnails. A
	/// later row only fills the other direction. If the type filter rejects a user, no key is
	/// stored, so a second row for that user repeats the lookups and is rejected again.
	/// </summary>
	private Conn[] FindConnections(int UserID, bool themes)
	{
		Hashtable cxns = new Hashtable();

		string whereClause = "WHERE (SubscriberID = ?UserID OR PublisherID = ?UserID) AND NOT(SubscriberID = PublisherID)";
		string orderByClause = string.Empty;

		foreach (Subscription sub in DBFind(whereClause, orderByClause, new MySqlParameter("?UserID", UserID)))
		{
			int targetUserID;

			// Determine the other user in this subscription
			if (sub.SubscriberID == UserID)
			{ targetUserID = sub.PublisherID; }
			else
			{ targetUserID = sub.SubscriberID; }

			// Null means no Conn is stored yet for this other user.
			if (cxns[targetUserID] == null)
			{
				Conn conn = new Conn();
				conn.UserID = UserID;
				// A row where UserID is the subscriber is what UserID receives; a row where it is
				// the publisher is what it sends.
				if (sub.SubscriberID == UserID)
				{ conn.Receiving = sub; }
				else
				{ conn.Sending = sub; }

				// Get the other user
				PelsatecUser targetUser = new PelsatecUser().FindByID(targetUserID);
				conn.OtherUserName = targetUser.PublicName;
				conn.OtherUserID = targetUser.UserID;
				
				// Get the photos from the other user
				Upload ul = new Upload();
				List<Upload> otherUserPhotos = ul.DBFindList("WHERE UserID = ?userID AND (Blocked is NULL OR !Blocked)", string.Empty, new MySqlParameter("?userID", targetUserID));
				conn.OtherUserPhotoCount = otherUserPhotos.Count;
				conn.RandomSample1 = string.Empty;
				conn.RandomSample2 = string.Empty;
				// Get a random sample of 2 from the other user photos
				Random rn = new Random();
				// Removing the first pick before the second draw keeps the two samples distinct.
				// With 3 photos, Next(3) picks from indexes 0 to 2, then Next(2) picks from the
				// remaining two. One photo leaves RandomSample2 empty; none leaves both empty.
				if (otherUserPhotos.Count > 0)
				{
					int randomIndex = rn.Next(otherUserPhotos.Count);
					conn.RandomSample1 = otherUserPhotos[randomIndex].ThumbnailURL;
					otherUserPhotos.RemoveAt(randomIndex);
				}
				if (otherUserPhotos.Count > 0)
				{
					int randomIndex = rn.Next(otherUserPhotos.Count);
					conn.RandomSample2 = otherUserPhotos[randomIndex].ThumbnailURL;
					otherUserPhotos.RemoveAt(randomIndex);
				}

				if ((themes && targetUser.UserType == (int)PelsatecUser.UserTypes.Collection) || // For themes we need a theme
					(!themes && targetUser.UserType == (int)PelsatecUser.UserTypes.User))  // For connections we don't want themes
				{
					// Users of any other type, such as advertisers, appear in neither result.
					cxns[targetUserID] = conn;
				}
			}
			else
			{
				if (sub.SubscriberID == UserID)
				{ ((Conn)cxns[targetUserID]).Receiving = sub; }
				else
				{ ((Conn)cxns[targetUserID]).Sending = sub; }
			}
		}

		// Hashtable order is unspecified, so Conn.compare fixes the output order.
		List<Conn> finalList = new List<Conn>();
		foreach (Conn conn in cxns.Values)
		{
			finalList.Add(conn);
		}
		finalList.Sort(Conn.compare);

		return finalList.ToArray();
	}

	/// <summary>
	/// Reads only the first self row and gives false when the user has none.
	/// </summary>
	public bool UserSelfSubscribePriority(int userID)
	{
		string where = "WHERE SubscriberID = ?UserID AND PublisherID = ?UserID";
		string orderBy = string.Empty;
		Subscription[] subs;

		subs = DBFind(where, orderBy, new MySqlParameter("?UserID", userID));
		if (subs.Length == 0)
		{ return false; }
		else
		{ return subs[0].Priority;}
	}

	/// <summary>
	/// True only for exactly one self row, so zero rows or duplicate rows both give false.
	/// </summary>
	public bool UserSelfSubscribes(int userID)
	{
		string where = "WHERE SubscriberID = ?UserID AND PublisherID = ?UserID";
		string orderBy = string.Empty;

		return (DBFind(where, orderBy, new MySqlParameter("?UserID", userID)).Length == 1);
	}

	/// <summary>
	/// Passes priority false, so turning on also clears Priority on existing self rows.
	/// </summary>
	public void MakeUserSelfSubscriber(int userID, bool makeSelfSubscriber)
	{
		MakeUserSelfSubscriber(userID, makeSelfSubscriber, false);
	}

	/// <summary>
	/// Turning on either creates one self row with both OK flags true or sets Priority on every
	/// existing self row. Turning off deletes all of them.
	/// </summary>
	public void MakeUserSelfSubscriber(int userID, bool makeSelfSubscriber, bool priority)
	{
		string where = "WHERE SubscriberID = ?UserID AND PublisherID = ?UserID";
		string orderBy = string.Empty;
		Subscription[] subs;
		Subscription sub;

		subs = DBFind(where, orderBy, new MySqlParameter("?UserID", userID));

		if (makeSelfSubscriber)
		{
			if (subs.Length == 0)
			{
				sub = new Subscription();
				sub.SubscriberID = userID;
				sub.PublisherID = userID;
				sub.OKSubscriber = true;
				sub.OKPublisher = true;
				sub.Priority = priority;

				sub.DBSave();
			}
			else
			{
				foreach (Subscription s in subs)
				{
					s.Priority = priority;
					s.DBSave();
				}
			}
		}
		else // Remove self subscription
		{
			foreach (Subscription s in subs)
			{
				s.DBDelete();
			}
		}
	}

	// Given a set of users link them both together
	public static void Connect(PelsatecUser user, PelsatecUser invitor)
	{
		Subscription subscription;
		bool userSubExists = false;

		// Create a subscription between both users
		Subscription emptySubscription = new Subscription();
		// An existing user-to-invitor row is only marked OKPublisher. A new one takes OKSubscriber
		// from the user's DefaultAcceptSubscriptions.
		foreach (Subscription dbSub in emptySubscription.DBFind("WHERE SubscriberID = ?UserID AND PublisherID = ?InvitorID", string.Empty, new MySqlParameter("?UserID", user.UserID), new MySqlParameter("?InvitorID", invitor.UserID)))
		{
			dbSub.OKPublisher = true;
			dbSub.DBSave();
			userSubExists = true;
		}

		if (!userSubExists)
		{
			subscription = new Subscription();
			subscription.PublisherID = invitor.UserID;
			subscription.SubscriberID = user.UserID;
			subscription.OKPublisher = true;
			subscription.OKSubscriber = user.DefaultAcceptSubscriptions;

			subscription.DBSave();
		}

		// Create an invertor subscription
		bool invitorSubExists = false;
		Subscription subscription2 = new Subscription();
		// The reverse row, with the invitor as subscriber, is marked OKSubscriber when found. A
		// new one takes OKPublisher from the user's setting instead.
		foreach (Subscription dbSub in subscription2.DBFind("WHERE SubscriberID = ?InvitorID AND PublisherID = ?userID", string.Empty, new MySqlParameter("?UserID", user.UserID), new MySqlParameter("?InvitorID", invitor.UserID)))
		{
			dbSub.OKSubscriber = true;
			dbSub.DBSave();
			invitorSubExists = true;
		}

		if (!invitorSubExists)
		{
			subscription = new Subscription();
			subscription.SubscriberID = invitor.UserID;
			subscription.PublisherID = user.UserID;
			subscription.OKSubscriber = true;
			subscription.OKPublisher = user.DefaultAcceptSubscriptions;

			subscription.DBSave();
		}
	}

	/// <summary>
	/// Sums unblocked uploads of each publisher this user subscribes to where both sides approved.
	/// Two such rows with 4 and 7 photos give 11, and an approved self row adds the user's own
	/// photos.
	/// </summary>
	public int TotalUserPhotoCount(PelsatecUser user)
	{
		int totalCount = 0;

		foreach(Subscription s in Find(user.UserID))
		{
			if (s.OKPublisher && s.OKSubscriber)
			{
				// DBCount returns a long, narrowed to int before it is added.
				totalCount += (int)new Upload().DBCount("WHERE UserID = ?userid  AND (Blocked is NULL OR !Blocked)", new MySqlParameter("?userid", s.PublisherID));
			}
		}
		return totalCount;
	}

	/// <summary>
	/// Builds one fully approved subscription from subscriberID to each advertiser user, all on
	/// this object's connection string. Nothing is written to the database.
	/// </summary>
	internal IEnumerable<Subscription> GetAdvertizers(int subscriberID)
	{
		List<Subscription> subscriptions = new List<Subscription>();
		PelsatecUser dbAdvertisers = new PelsatecUser(ConnectionString);
		foreach (PelsatecUser user in dbAdvertisers.DBFind("WHERE UserType = ?advertiser", string.Empty, new MySqlParameter("?advertiser", (int)PelsatecUser.UserTypes.Advertiser)))
		{
			Subscription dbSub = new Subscription(ConnectionString);
			dbSub.OKPublisher = true;
			dbSub.OKSubscriber = true;
			dbSub.OnlyOnce = false;
			dbSub.Priority = false;
			dbSub.PublisherID = user.UserID;
			dbSub.SubscriberID = subscriberID;
			subscriptions.Add(dbSub);
		}
		return subscriptions;
	}
}
