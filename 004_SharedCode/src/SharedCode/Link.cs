/*
 * Presents the two opposite subscription rows between a user and one other user as a single
 * two-way Link, and reads and changes those rows with direct SQL. Find self-joins the subscription
 * table so that each row pairs user1's outgoing subscription (fwd) with the incoming one (rev). It
 * reads every flag into properties, builds a pipe-separated Encoded string, and then adds per-user
 * upload counts from a second query on the same connection. Modify and Delete take the
 * pipe-separated IDs back apart to address the fwd or rev row. Every instance takes its connection
 * string from Subscription in the constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Security;
using MySql.Data.MySqlClient;
using System.Data;
using renneTo;

namespace SharedCode
{
    /* 
        A note about link:  fwd stands for "Forward" word link, while rev stands for "Reverse" word link.
        They are not field names at all, and I had to use a prefix for all link properties accessible to the client
        named the same.
     
        The word link describes the subscription from the point of view of one of the members.  If a subscription
        has to go from a user named uno to a user named dos, then dos describes the situation from his point of view
        as entirely the reverse.  OK1Send, etc. are "rev" properties to User1(the user at the point of view), whereby
        OK2Rcv are "FWD" properties to user1, because they are the same values coming from the database.

    */
    public class Link
    {
        /// <summary>
        /// These indexes give the field positions inside the Encoded string, in the same order as
        /// the concat in Find; USER3_ID, as named, holds position 3, the fwd subscriber field.
        /// </summary>
        public const int FWD_ID = 0;
        public const int REV_ID = 1;
        public const int USER1_ID = 2;
        public const int USER3_ID = 3;
        public const int OK1_SEND = 4;
        public const int OK2_RCV = 5;
        public const int OK2_SEND = 6;
        public const int OK1_RCV = 7;
        public const int PRI1 = 8;
        public const int PRI2 = 9;
        public const int ONCE1 = 10;
        public const int ONCE2 = 11;
        //Starting values
        private string dbConnectionString; //Connection string to the SQL server with which to access data
        /// <summary>
        /// Format is "fwdSubscriptionID|revSubscriptionID"; Modify splits it and expects at least
        /// two parts.
        /// </summary>
        private string id; //Forward and reverse subscription IDs separated by '|'
        /// <summary>
        /// Twelve pipe-separated fields in the order of the index constants above; booleans appear
        /// as the literal text True or False.
        /// </summary>
        private string encoded; //Itemized version of the link
        private int user1ID;
        private int user2ID;
        private bool ok1Send;
        private bool ok2Rcv;
        private bool ok2Send;
        private bool ok1Rcv;
        private bool pri1;
        private bool pri2;
        private bool once1; 
        private bool once2;
        private string user2Lastname;
        private string user2Firstname;
        private string user2Email;
        private int user1UploadCount;
        private int user2UploadCount;
        public Link()
        {
            // The connection string is fetched from a new Subscription on every construction,
            // including once for each row that Find reads.
            dbConnectionString = new Subscription().GetConnection().ConnectionString;
        }
        public string ID
        {
            get { return this.id; }
            set { this.id = value; }
        }
        public string Encoded
        {
            get { return this.encoded; }
            set { this.encoded = value; }
        }
        public int User1ID
        {
            get { return this.user1ID; }
            set { this.user1ID = value;}
        }
        public int User2ID
        {
            get { return this.user2ID; }
            set { this.user2ID = value; }
        }
        public bool Ok1Send
        {
            get { return this.ok1Send; }
            set { this.ok1Send = value; }
        }
        public bool Ok2Rcv
        {
            get { return this.ok2Rcv; }
            set { this.ok2Rcv = value; }
        }
        public bool Ok2Send
        {
            get { return this.ok2Send; }
            set { this.ok2Send = value; }
        }
        public bool Ok1Rcv
        {
            get { return this.ok1Rcv; }
            set { this.ok1Rcv = value; }
        }
        public bool Pri1
        {
            get { return this.pri1; }
            set { this.pri1 = value; }
        }
        public bool Pri2
        {
            get { return this.pri2; }
            set { this.pri2 = value; }
        }
        public bool Once1
        {
            get { return once1; }
            set { once1 = value; }
        }
        public bool Once2
        {
            get { return once2; }
            set { once2 = value; }
        }
        public string User2Lastname
        {
            get { return this.user2Lastname; }
            set { this.user2Lastname = value; }
        }
        public string User2Firstname
        {
            get { return this.user2Firstname; }
            set { this.user2Firstname = value; }
        }
        public string User2Email
        {
            get { return this.user2Email; }
            set { this.user2Email = value; }
        }
        public int User1UploadCount
        {
            get { return this.user1UploadCount; }
            set { this.user1UploadCount = value; }
        }
        public int User2UploadCount
        {
            get { return this.user2UploadCount; }
            set { this.user2UploadCount = value; }
        }
        //Also, provide a property that builds a display name as needed.
        public string User2Name
        {
            // With first name "A", last name "B" and email "E" the result is "A B<E>"; with only
            // "A" it is "A<E>". With both names empty it is just "E". The space is added only when
            // both names are non-empty.
            get
            {
                string returnVal = user2Firstname;
                if (returnVal != string.Empty && user2Lastname != string.Empty) returnVal += " ";
                returnVal += user2Lastname;
                if (returnVal == string.Empty) returnVal = user2Email;
                else returnVal = returnVal + "<" + user2Email + ">";
                return returnVal;
            }
        }
        //Find the links (info and subscription) for this user.
        public List<Link> Find(int userID)
        {
            // The self-join keeps only pairs that run in opposite directions and drops
            // self-subscriptions. A user with only a one-way subscription to someone therefore
            // gets no Link for that person.
            List<Link> links = new List<Link>();
            using (DisposableStack cleanup = new DisposableStack())
            {
                MySqlConnection conn = new MySqlConnection(dbConnectionString);
                cleanup.Push(conn);
                MySqlCommand command = new MySqlCommand(string.Empty, conn);
                cleanup.Push(command);
                command.CommandText = @"
                    SELECT concat(fwd.subscriptionID,'|',rev.subscriptionID) ID,
                        concat(
                            fwd.subscriptionID,'|',
                            rev.subscriptionID,'|',
	                        fwd.PublisherID,'|',
	                        fwd.subscriberID,'|',
	                        IF(fwd.OKPublisher,'True','False'),'|',
	                        IF(fwd.OKSubscriber,'True','False'),'|',
	                        IF(rev.OKPublisher,'True','False'),'|',
	                        IF(rev.OKSubscriber,'True','False'),'|',
	                        IF(rev.Priority,'True','False'),'|',
	                        IF(fwd.Priority,'True','False'),'|',
	                        IF(rev.OnlyOnce,'True','False'),'|',
	                        IF(fwd.OnlyOnce,'True','False')) Encoded,
                        fwd.PublisherID user1ID,
	                    fwd.subscriberID user2ID,
	                    fwd.OKPublisher OK1Send,
	                    fwd.OKSubscriber OK2Rcv,
	                    rev.OKPublisher OK2Send,
	                    rev.OKSubscriber OK1Rcv,
	                    rev.Priority Pri1,
	                    fwd.Priority Pri2,
	                    rev.OnlyOnce Once1,
	                    fwd.OnlyOnce Once2,
	                    user2.lastname user2Lastname,
	                    user2.firstname user2Firstname,
	                    user2.emailaddress user2Email
                    FROM subscription fwd, subscription rev, user user2
                    WHERE fwd.publisherID = rev.subscriberID
                      AND fwd.subscriberID = rev.publisherID
                      AND fwd.subscriberID != fwd.publisherID
                      AND fwd.subscriberID = user2.UserID
                      AND Fwd.publisherID = ?user
                    ORDER BY concat(IFNULL(user2.lastname,''),IFNULL(user2.firstname,''),IFNULL(user2.emailaddress,''))";
                // Only the fwd publisher is bound to the parameter, so every returned Link has
                // User1ID equal to userID.
                command.Parameters.Add(new MySqlParameter("?user", userID));    
                conn.Open();
                MySqlDataReader Result = command.ExecuteReader();
                cleanup.Push(Result);
                Link oneOfThem;
                int index;
                // Columns are read by position, so the SELECT column order and the sequence of
                // index++ reads must change together.
                while (Result.Read())
                {
                    oneOfThem = new Link();
                    index = 0;
                    oneOfThem.ID = (string)Result[index++];
                    oneOfThem.Encoded = (string)Result[index++];
                    oneOfThem.User1ID = (int)Result[index++];
                    oneOfThem.User2ID = (int)Result[index++];
                    // The cast assumes the provider returns these flag columns as ulong; any other
                    // boxed type throws InvalidCastException, and the value is true only when it
                    // equals 1.
                    oneOfThem.Ok1Send = ((ulong)Result[index++] == 1);
                    oneOfThem.Ok2Rcv = ((ulong)Result[index++] == 1);
                    oneOfThem.Ok2Send = ((ulong)Result[index++] == 1);
                    oneOfThem.Ok1Rcv = ((ulong)Result[index++] == 1);
                    oneOfThem.Pri1 = ((ulong)Result[index++] == 1);
                    oneOfThem.Pri2 = ((ulong)Result[index++] == 1);
                    oneOfThem.Once1 = ((ulong)Result[index++] == 1);
                    oneOfThem.Once2 = ((ulong)Result[index++] == 1);
                    // After index++ the current column is index - 1, which is why the non-null
                    // branch re-reads that position. NULL name or email columns become empty
                    // strings, which User2Name relies on.
                    oneOfThem.User2Lastname = Result[index++] == DBNull.Value ? String.Empty : (string)Result[index - 1];
                    oneOfThem.User2Firstname = Result[index++] == DBNull.Value ? String.Empty : (string)Result[index - 1];
                    oneOfThem.User2Email = Result[index++] == DBNull.Value ? String.Empty : (string)Result[index - 1];
                    links.Add(oneOfThem);
                }
                // The first reader is closed before the second ExecuteReader because
                // MySqlConnection allows only one open reader per connection.
                Result.Close();
                //Count the uploads of every user.
                Hashtable uploadCounts = new Hashtable();
                // Counts uploads for all users in a single query rather than one query per link;
                // the parameters are cleared because this text has none.
                command.CommandText = "SELECT UserID, count(*) FROM Upload GROUP BY UserID";
                command.Parameters.Clear();
                Result = command.ExecuteReader();
                cleanup.Push(Result);
                while (Result.Read())
                {
                    uploadCounts[Result.GetInt32(0)] = Result.GetInt32(1);
                }
                Result.Close();
                conn.Close();
                foreach (Link link in links)
                {
                    // Users with no Upload rows are absent from the table, so the Hashtable lookup
                    // returns null and the count becomes 0.
                    link.User1UploadCount = uploadCounts[link.User1ID] == null ? 0 : (int)uploadCounts[link.User1ID];
                    link.User2UploadCount = uploadCounts[link.User2ID] == null ? 0 : (int)uploadCounts[link.User2ID];
                }
            }
            return links;
        }
        //Modify one property of one link.
        public void Modify(string theID, string propertyName, bool newState)
        {
            // theID is "fwd|rev" as built by Find, so the first part addresses the row where user1
            // publishes and the second the row where user1 subscribes.
            string fwdID = theID.Split('|')[0];
            string revID = theID.Split('|')[1]; 
            string queryString = string.Empty;
            // The name is lowered, so "Ok1Send" and "ok1send" both match. Each Link property maps
            // to the same column and row that Find read it from, e.g. Pri1 comes from
            // rev.Priority, so it updates the rev row.
            switch (propertyName.ToLower())
            {
                case "ok1send": //User1 ok to send to user 2 is reported on the fwd link
                    queryString = "UPDATE Subscription SET OKPublisher=?newstate WHERE SubscriptionID = ?fwdID";
                    break;
                case "ok2rcv": //User1 ok to receive from user2 is reported on the fwd link
                    queryString = "UPDATE Subscription SET OKSubscriber=?newstate WHERE SubscriptionID = ?fwdID";
                    break;
                case "ok2send":
                    queryString = "UPDATE Subscription SET OKPublisher=?newstate WHERE SubscriptionID = ?revID";
                    break;
                case "ok1rcv":
                    queryString = "UPDATE Subscription SET OKSubscriber=?newstate WHERE SubscriptionID = ?revID";
                    break;
                case "pri1":
                    queryString = "UPDATE Subscription SET Priority=?newstate WHERE SubscriptionID = ?revID";
                    break;
                case "pri2":
                    queryString = "UPDATE Subscription SET Priority=?newstate WHERE SubscriptionID = ?fwdID";
                    break;
                case "once1":
                    queryString = "UPDATE Subscription SET OnlyOnce=?newstate WHERE SubscriptionID = ?revID";
                    break;
                case "once2":
                    queryString = "UPDATE Subscription SET OnlyOnce=?newstate WHERE SubscriptionID = ?fwdID";
                    break;
            }
            //If no command found, we don't do anything.
            if (queryString == string.Empty) return;
            using (DisposableStack cleanup = new DisposableStack())
            {
                MySqlConnection conn = new MySqlConnection(dbConnectionString);
                cleanup.Push(conn);
                MySqlCommand command = new MySqlCommand(queryString, conn);
                cleanup.Push(command);
                // Both IDs are bound every time even though each statement refers to only one of
                // them; the unused one has no effect.
                command.Parameters.AddWithValue("?fwdID", fwdID); 
                command.Parameters.AddWithValue("?revID", revID);
                command.Parameters.AddWithValue("?newState", newState);
                conn.Open();
                command.ExecuteNonQuery();
                conn.Close();
            }
        }
        //Delete one link.
        //We need both the ID and the encoded string because we regard subscriptions as
        //links going in one direction only.
        public void Delete(string theID, string Encoded)
        {
            // Row IDs are parsed from the first two fields of Encoded, which hold the fwd and rev
            // subscription IDs. A non-numeric field makes int.Parse throw before any SQL runs.
            int fwdID = int.Parse(Encoded.Split('|')[0]);
            int revID = int.Parse(Encoded.Split('|')[1]);
            string queryString;
            queryString = "DELETE FROM Subscription WHERE SubscriptionID = ?id";
            using (DisposableStack cleanup = new DisposableStack())
            {
                MySqlConnection conn = new MySqlConnection(dbConnectionString);
                cleanup.Push(conn);
                MySqlCommand command = new MySqlCommand(queryString, conn);
                cleanup.Push(command);
                command.Parameters.AddWithValue("?id", fwdID);
                conn.Open();
                command.ExecuteNonQuery();
                // The same command runs a second time with only the parameter value changed. This
                // deletes the rev row on the open connection, with no transaction around the two
                // statements.
                command.Parameters["?id"].Value = revID;
                command.ExecuteNonQuery();
                //Execute a total of two times: once for each direction of the link.
                conn.Close();
            }
        }
    }
}
