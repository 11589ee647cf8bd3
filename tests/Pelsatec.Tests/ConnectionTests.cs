/*
 * Exercises the subscription layer against a freshly reset database. Each test builds users,
 * uploads and subscriptions through TestData, then reads them back through Subscription, Conn and
 * Link. Connect(a, b) sets up both directions at once. Conn shows that pair from one user's side,
 * and Link shows it as one pair with separate flags for each direction. All tests share one
 * database and begin with ResetDatabase, which works only because the assembly attribute in
 * RenneToTests runs the tests one at a time.
 */
using System.Linq;
using MySql.Data.MySqlClient;
using SharedCode;
using Xunit;

namespace Pelsatec.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ConnectFindAndCountConnections()
        {
            TestData.ResetDatabase();
            PelsatecUser ann = TestData.User("ann@example.org");
            PelsatecUser bob = TestData.User("bob@example.org");
            // User type 1 makes this a theme publisher, which getThemes reports apart from
            // ordinary connections.
            PelsatecUser theme = TestData.User("Birds@pelsatec.example", 1);
            TestData.AddUpload(bob, "b1.jpg");
            TestData.AddUpload(bob, "b2.jpg");
            TestData.AddUpload(theme, "t1.jpg");
            TestData.Subscribe(theme, ann);
            // Ann becomes a subscriber to herself, which UserSelfSubscribes and
            // UserSelfSubscribePriority report below.
            new Subscription().MakeUserSelfSubscriber(ann.UserID, true, true);

            Subscription.Connect(ann, bob);

            // Single() also proves that neither the theme subscription nor the self-subscription
            // is listed as a connection.
            Conn conn = new Subscription().FindConnections(ann.UserID).Single();
            Assert.Equal(bob.UserID, conn.OtherUserID);
            Assert.Equal(bob.PublicName, conn.OtherUserName);
            Assert.Equal(2, conn.OtherUserPhotoCount);
            Assert.True(conn.IsReceiving);
            Assert.True(conn.IsSending);
            Assert.Equal(theme.UserID, Conn.getThemes(ann.UserID).Single().OtherUserID);
            Assert.True(new Subscription().UserSelfSubscribes(ann.UserID));
            Assert.True(new Subscription().UserSelfSubscribePriority(ann.UserID));
            // 3 is bob's two uploads plus the theme's one; ann has no uploads of her own.
            Assert.Equal(3, new Subscription().TotalUserPhotoCount(ann));

            Subscription pair = new Subscription { PublisherID = TestData.User("carol@example.org").UserID, SubscriberID = ann.UserID };
            pair.AssureExistance();
            // The second call must not add a row: 4 is the three rows already found for ann plus
            // carol's one.
            pair.AssureExistance();
            Assert.Equal(4, new Subscription().Find(ann.UserID).Length);
            pair.Remove();
            Assert.Equal(3, new Subscription().Find(ann.UserID).Length);
            // The remaining arguments take their defaults; false switches self-subscription off
            // again.
            new Subscription().MakeUserSelfSubscriber(ann.UserID, false);
            Assert.False(new Subscription().UserSelfSubscribes(ann.UserID));
        }

        [Fact]
        public void ConnReceivingAndSendingFlagsAreSaved()
        {
            TestData.ResetDatabase();
            PelsatecUser ann = TestData.User("ann@example.org");
            PelsatecUser bob = TestData.User("bob@example.org");
            Subscription.Connect(ann, bob);

            Conn conn = Conn.getConnections(ann.UserID).Single();
            // No save is called, so the setters must write straight to the database for the reread
            // below to see false.
            conn.IsReceiving = false;
            conn.IsSending = false;

            Conn reread = Conn.getConnections(ann.UserID).Single();
            Assert.False(reread.IsReceiving);
            Assert.False(reread.IsSending);
            Assert.False(new Subscription().TotalUserPhotoCount(ann) > 0);
            // A Conn made in memory, not read from the database, reports not receiving.
            Assert.False(new Conn().IsReceiving);
        }

        [Fact]
        public void LinkFindReportsTheOtherUserAndEveryFlag()
        {
            TestData.ResetDatabase();
            PelsatecUser ann = TestData.User("ann@example.org");
            PelsatecUser bob = TestData.User("bob@example.org");
            bob.LastName = "Brown";
            bob.DBSave();
            TestData.AddUpload(bob, "b1.jpg");
            // Bob is passed first here, yet Find from ann's side still reports bob as User2.
            Subscription.Connect(bob, ann);

            Link link = new Link().Find(ann.UserID).Single();
            Assert.Equal(bob.UserID, link.User2ID);
            // The name is first and last name separated by a space, then the address in angle
            // brackets with no space before it.
            Assert.Equal("bob Brown<bob@example.org>", link.User2Name);
            Assert.Equal(1, link.User2UploadCount);
            // Connect turns on both send and receive on both sides; priority and once flags start
            // off.
            Assert.True(link.Ok1Send && link.Ok2Rcv && link.Ok2Send && link.Ok1Rcv);
            Assert.False(link.Pri1 || link.Pri2 || link.Once1 || link.Once2);
        }

        [Fact]
        public void LinkModifySetsEachFlagOnItsDirectionAndDeleteRemovesBoth()
        {
            TestData.ResetDatabase();
            PelsatecUser ann = TestData.User("ann@example.org");
            PelsatecUser bob = TestData.User("bob@example.org");
            Subscription.Connect(bob, ann);
            Link link = new Link().Find(ann.UserID).Single();

            // The column name is matched regardless of case ("OK1Send" sets Ok1Send, "pri1" sets
            // Pri1), and an unknown name changes no flag.
            new Link().Modify(link.ID, "OK1Send", false);
            new Link().Modify(link.ID, "pri1", true);
            new Link().Modify(link.ID, "once2", true);
            new Link().Modify(link.ID, "unknown", false);

            Link changed = new Link().Find(ann.UserID).Single();
            Assert.False(changed.Ok1Send);
            Assert.True(changed.Ok2Rcv && changed.Ok2Send && changed.Ok1Rcv);
            Assert.True(changed.Pri1);
            Assert.False(changed.Pri2);
            Assert.True(changed.Once2);
            Assert.False(changed.Once1);
            // The link ID is two subscription IDs joined by '|'; the first is the row in which ann
            // publishes, and Ok1Send is stored as its OKPublisher.
            Subscription forward = new Subscription().DBFind(int.Parse(link.ID.Split('|')[0]));
            Assert.Equal(ann.UserID, forward.PublisherID);
            Assert.False(forward.OKPublisher);

            // Deleting the link removes both subscriptions, so the table ends up empty.
            new Link().Delete(link.ID, link.Encoded);
            Assert.Empty(new Link().Find(ann.UserID));
            Assert.Equal(0, new Subscription().DBCount(""));
        }
    }
}
