/*
 * Sets up the test database and the rows that tests build on, and reads mail back for assertions.
 * ResetDatabase creates every table listed in Rows the first time it runs, then empties them all
 * on every call. User, AddUpload and Subscribe each fill in a row and save it straight away.
 * MailTo polls a folder under the solution root. Tests call ResetDatabase before the other
 * helpers, so counts and IDs start from empty tables.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using renneTo;

namespace Pelsatec.Tests
{
    /// <summary>
    /// Shared test set-up: a clean database with every table made, seeded users and uploads, and
    /// the mail that smtp-sink saved.
    /// </summary>
    internal static class TestData
    {
        /// <summary>
        /// One instance per table, used only for RepairTable and TableName; a table type missing
        /// here is neither created nor emptied by ResetDatabase.
        /// </summary>
        private static readonly MySqlObject[] Rows =
        {
            new PelsatecUser(), new Subscription(), new Upload(), new Download(), new Payment(),
            new AuthCode(), new AuthCodeUse(), new Message(), new Tag(), new Tagging(),
            new SubscriptionTag(), new PreFree(), new Capability(), new PelsatecUser_Roles(),
            new SettingTable(), new LogEntry(), new Spam(), new EmailChange(), new Item(),
        };
        /// <summary>
        /// Set after the first pass, so later resets in the same process only delete rows.
        /// </summary>
        private static bool tablesMade;

        public static string Root
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                // Walks up from the binary folder until one holds Pelsatec.slnx; if no ancestor
                // does, GetDirectoryName ends up returning null and Path.Combine throws
                // ArgumentNullException.
                while (!File.Exists(Path.Combine(dir, "Pelsatec.slnx")))
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        /// <summary>
        /// RepositoryPath with any trailing backslashes removed.
        /// </summary>
        public static string UploadFolder { get { return new Upload().RepositoryPath.TrimEnd('\\'); } }

        public static void ResetDatabase()
        {
            if (!tablesMade)
            {
                foreach (MySqlObject row in Rows)
                    row.RepairTable();
                tablesMade = true;
            }
            // Runs on every call, removing all rows but keeping each table's schema.
            foreach (MySqlObject row in Rows)
                row.Execute("DELETE FROM " + row.TableName);
        }

        public static PelsatecUser User(string email, int userType = 0, bool free = true)
        {
            PelsatecUser user = new PelsatecUser();
            user.EmailAddress = email;
            user.UserType = userType;
            user.Password = "secret";
            user.FirstName = email.Split('@')[0];
            user.Free = free;
            user.DBSave();
            return user;
        }

        public static Upload AddUpload(PelsatecUser user, string filename, string description = "")
        {
            Upload upload = new Upload();
            upload.UserID = user.UserID;
            upload.Filename = filename;
            upload.ClientPath = @"C:\Pictures\" + filename;
            upload.Description = description;
            upload.ByLine = "by " + user.FirstName;
            // Left empty, so uploads made here only share a hash when a test sets ImageHash
            // itself.
            upload.ImageHash = string.Empty;
            upload.UploadDate = DateTime.Now;
            upload.Blocked = false;
            upload.DBSave();
            return upload;
        }

        public static Subscription Subscribe(PelsatecUser publisher, PelsatecUser subscriber, bool priority = false)
        {
            Subscription subscription = new Subscription();
            subscription.PublisherID = publisher.UserID;
            subscription.SubscriberID = subscriber.UserID;
            subscription.Priority = priority;
            subscription.DBSave();
            return subscription;
        }

        /// <summary>
        /// The text of the message that smtp-sink saved for this address, waiting for it a little.
        /// </summary>
        public static string MailTo(string address)
        {
            string folder = Path.Combine(Root, ".testdata", "mail");
            // Polls up to 50 times at 100 ms intervals, about five seconds, rereading every file
            // each pass; the match is a case-insensitive substring anywhere in the text,
            // LastOrDefault takes the last match in GetFiles order, which is not sorted, and null
            // is returned on timeout.
            for (int i = 0; i < 50; i++)
            {
                string found = Directory.GetFiles(folder).Select(File.ReadAllText)
                    .LastOrDefault(text => text.IndexOf(address, StringComparison.OrdinalIgnoreCase) >= 0);
                if (found != null)
                    return found;
                Thread.Sleep(100);
            }
            return null;
        }
    }
}
