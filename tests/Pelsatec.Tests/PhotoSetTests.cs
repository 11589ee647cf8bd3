/*
 * Checks how PhotoDB picks the slide set for a subscriber from the uploads of the publishers they
 * subscribe to, and how Download stores those picks. A set is chosen once and kept as download
 * rows, so repeated calls return the same photos until ResetPhotoSet clears them. Because of this,
 * the sampling tests loop with a reset between rounds. The tests cover set size, weighting by
 * priority and user type, the cap on adverts, and the error slides for accounts with problems.
 */
using System;
using System.Linq;
using MySql.Data.MySqlClient;
using Xunit;

namespace Pelsatec.Tests
{
    public class PhotoSetTests
    {
        /// <summary>
        /// Creates a publisher of the given user type who owns count unblocked uploads, all
        /// inserted by one statement.
        /// </summary>
        private static PelsatecUser PublisherWithPhotos(string email, int count, int userType = 0)
        {
            PelsatecUser publisher = TestData.User(email, userType);
            new Upload().Execute("INSERT INTO Upload (UserID, Filename, Description, ByLine, Blocked) SELECT ?user, CONCAT(?prefix, seq, '.jpg'), CONCAT('Photo ', seq), 'me', 0 FROM seq_1_to_" + count,
                new MySqlParameter("?user", publisher.UserID), new MySqlParameter("?prefix", email.Split('@')[0]));
            return publisher;
        }

        private static int CountFrom(Photo[] set, PelsatecUser publisher)
        {
            return set.Count(p => p.Filename.StartsWith(publisher.UserID + "\\"));
        }

        [Fact]
        public void CurrentPhotoSetPicksAndKeepsTenPhotosOfThePublishers()
        {
            TestData.ResetDatabase();
            PelsatecUser publisher = PublisherWithPhotos("pub@example.org", 12);
            PelsatecUser subscriber = TestData.User("sub@example.org");
            TestData.Subscribe(publisher, subscriber);
            PhotoDB photoDB = new PhotoDB();

            Assert.Equal(12, photoDB.PhotosAvailableToSubscriber(subscriber.UserID));
            Photo[] set = photoDB.CurrentPhotoSet(subscriber.UserID);

            // With 12 photos available a set holds 10, and the Distinct check proves no photo is
            // picked twice.
            Assert.Equal(10, set.Length);
            Assert.Equal(10, set.Select(p => p.Filename).Distinct().Count());
            Assert.All(set, p => Assert.Equal(publisher.PublicName, p.From));
            Photo first = set[0];
            // The part after the backslash is the upload's own filename; Caption comes from its
            // Description and By from its ByLine.
            Upload upload = new Upload().Find(publisher.UserID, first.Filename.Split('\\')[1]);
            Assert.Equal(upload.Description, first.Caption);
            Assert.Equal("me", first.By);
            // A second call returns the stored picks rather than drawing again.
            Assert.Equal(set.Select(p => p.Filename).OrderBy(f => f), photoDB.CurrentPhotoSet(subscriber.UserID).Select(p => p.Filename).OrderBy(f => f));
            Assert.Equal(2, photoDB.RecentDownloads(subscriber.UserID).Length);
            // Counted from the publisher's side, all ten picks are current downloads.
            Assert.Equal(10, new Download().GetCurrentDownloadsFromUser(publisher.UserID, 5).Count);

            // Clearing the stored picks lets the next call draw a fresh set.
            photoDB.ResetPhotoSet(subscriber.UserID);
            Assert.Empty(new Download().GetCurrentDownloads(subscriber.UserID, 5));
        }

        [Fact]
        public void NumberOfSlidesGrowsWithThePhotosAvailable()
        {
            TestData.ResetDatabase();
            PelsatecUser publisher = PublisherWithPhotos("pub@example.org", 1100);
            PelsatecUser subscriber = TestData.User("sub@example.org");
            TestData.Subscribe(publisher, subscriber);

            // With 1100 photos available the set grows from 10 to 15 slides.
            Assert.Equal(15, new PhotoDB().CurrentPhotoSet(subscriber.UserID).Length);
        }

        [Fact]
        public void PriorityAndUserTypeWeightThePicks()
        {
            TestData.ResetDatabase();
            PelsatecUser friend = PublisherWithPhotos("friend@example.org", 40);
            PelsatecUser theme = PublisherWithPhotos("theme@example.org", 40, 1);
            PelsatecUser subscriber = TestData.User("sub@example.org");
            // The extra true makes the friend subscription a priority one, which weights its picks
            // against the theme's.
            TestData.Subscribe(friend, subscriber, true);
            TestData.Subscribe(theme, subscriber);
            PhotoDB photoDB = new PhotoDB();

            int fromFriend = 0, fromTheme = 0;
            // Ten rounds of ten slides give 100 picks, reset between rounds so each round draws
            // anew.
            for (int round = 0; round < 10; round++)
            {
                Photo[] set = photoDB.CurrentPhotoSet(subscriber.UserID);
                fromFriend += CountFrom(set, friend);
                fromTheme += CountFrom(set, theme);
                photoDB.ResetPhotoSet(subscriber.UserID);
            }

            // Nine tickets against three: three quarters of the picks are expected from the friend.
            Assert.Equal(100, fromFriend + fromTheme);
            // The bound sits well below the expected 3 to 1, so random variation rarely fails it.
            Assert.True(fromFriend > 1.5 * fromTheme, fromFriend + " against " + fromTheme);
        }

        [Fact]
        public void AdvertsAreCappedForUnpaidSubscribersAndLeftOutForPaidOnes()
        {
            TestData.ResetDatabase();
            PelsatecUser friend = PublisherWithPhotos("friend@example.org", 30);
            // User type 2 makes this publisher an advertiser.
            PelsatecUser advertiser = PublisherWithPhotos("shop@example.org", 30, 2);
            // false creates a subscriber without a paid account.
            PelsatecUser unpaid = TestData.User("unpaid@example.org", 0, false);
            PelsatecUser paid = TestData.User("paid@example.org");
            foreach (PelsatecUser subscriber in new[] { unpaid, paid })
            {
                TestData.Subscribe(friend, subscriber);
                TestData.Subscribe(advertiser, subscriber);
            }
            PhotoDB photoDB = new PhotoDB();

            int adverts = 0;
            for (int round = 0; round < 3; round++)
            {
                Photo[] set = photoDB.CurrentPhotoSet(unpaid.UserID);
                // An unpaid subscriber gets at most one advert in a set.
                Assert.InRange(CountFrom(set, advertiser), 0, 1);
                adverts += CountFrom(set, advertiser);
                photoDB.ResetPhotoSet(unpaid.UserID);
            }
            Assert.True(adverts > 0);
            // A paid subscriber gets no adverts at all, although the advertiser is subscribed.
            Assert.Equal(0, CountFrom(photoDB.CurrentPhotoSet(paid.UserID), advertiser));
        }

        [Fact]
        public void AccountProblemsGetErrorSlidesFromPublisherZero()
        {
            TestData.ResetDatabase();
            PelsatecUser pelsatec = TestData.User("news@pelsatec.example", 1);
            // Error slides are uploads of publisher 0, so the row's key is rewritten in the
            // database and the object is kept in step before the uploads are added.
            new PelsatecUser().Execute("UPDATE User SET UserID = 0 WHERE UserID = ?id", new MySqlParameter("?id", pelsatec.UserID));
            pelsatec.UserID = 0;
            foreach (string slide in new[] { "ErrorAnnouncement.gif", "BlankEmailAddress.gif", "EmailFailed.gif", "ExpiredInitialPassword.gif" })
                TestData.AddUpload(pelsatec, slide);
            PelsatecUser friend = PublisherWithPhotos("friend@example.org", 5);
            PelsatecUser blank = TestData.User("blank@example.org");
            // Three broken accounts: a blank address, a failed address, and a new-user password
            // whose reset date has passed.
            blank.EmailAddress = "";
            blank.DBSave();
            PelsatecUser failed = TestData.User("failed@example.org");
            failed.EmailFailed = true;
            failed.DBSave();
            PelsatecUser expired = TestData.User("expired@example.org");
            expired.Password = PelsatecUser.NEW_USER_PASSWORD;
            expired.ResetPasswordExpires = DateTime.Today.AddDays(-1);
            expired.DBSave();
            // Blank already holds a pick for today, yet the account problem still wins: its set is
            // the error slides and its current downloads all come from publisher 0.
            new Download { SubscriberID = blank.UserID, PublisherID = friend.UserID, Filename = "friend1.jpg", DownloadDate = DateTime.Today }.DBSave();
            PhotoDB photoDB = new PhotoDB();

            // Each set is the general announcement followed by the slide for that account's
            // problem, in that order.
            Assert.Equal(new[] { "0\\ErrorAnnouncement.gif", "0\\BlankEmailAddress.gif" }, photoDB.CurrentPhotoSet(blank.UserID).Select(p => p.Filename));
            Assert.Equal(new[] { "0\\ErrorAnnouncement.gif", "0\\EmailFailed.gif" }, photoDB.CurrentPhotoSet(failed.UserID).Select(p => p.Filename));
            Assert.Equal(new[] { "0\\ErrorAnnouncement.gif", "0\\ExpiredInitialPassword.gif" }, photoDB.CurrentPhotoSet(expired.UserID).Select(p => p.Filename));
            Assert.Equal(2, photoDB.CurrentPhotoSet(blank.UserID).Length);
            Assert.All(new Download().GetCurrentDownloads(blank.UserID, 1), d => Assert.Equal(0, d.PublisherID));
        }

        [Fact]
        public void AddRandomDownloadSavesATodaysPickOrNothing()
        {
            TestData.ResetDatabase();
            PelsatecUser publisher = PublisherWithPhotos("pub@example.org", 3);
            PelsatecUser subscriber = TestData.User("sub@example.org");
            TestData.Subscribe(publisher, subscriber);
            PelsatecUser empty = TestData.User("empty@example.org");
            TestData.Subscribe(empty, subscriber);

            // The Unseen set draws a random upload of the publisher and stores it as a download
            // dated today.
            Download download = new Download().AddRandomDownload(new PublishingSet(publisher.UserID, PublishingSet.PhotoSet.Unseen), subscriber.UserID);

            Assert.StartsWith("pub", download.Filename);
            Assert.Equal(DateTime.Today, download.DownloadDate);
            Assert.Equal(download.Filename, new Download().GetCurrentDownloads(subscriber.UserID, 1).Single().Filename);
            // A publisher with no uploads, or an ID with no user, gives null instead of a
            // download.
            Assert.Null(new Download().AddRandomDownload(new PublishingSet(empty.UserID, PublishingSet.PhotoSet.Unseen), subscriber.UserID));
            Assert.Null(new Download().AddRandomDownload(new PublishingSet(999999, PublishingSet.PhotoSet.Unseen), subscriber.UserID));
        }
    }
}
