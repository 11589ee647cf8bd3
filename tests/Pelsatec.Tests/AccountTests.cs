/*
 * Exercises the account and payment rules of PelsatecUser, Subscription, Payment and AuthCode
 * against the database. The tests cover registration and invitation, lookups, machine slots,
 * deletion dates, cascading deletes, paid-up status and gift codes. Every test begins with
 * TestData.ResetDatabase, so rows from one test never reach another, and then builds its users
 * through TestData.User, whose optional arguments set up the different kinds of account compared
 * here. Mail sent by the code under test is read back with TestData.MailTo, while log rows and
 * messages are read straight from their tables.
 */
using System;
using System.Linq;
using MySql.Data.MySqlClient;
using Xunit;

namespace Pelsatec.Tests
{
    public class AccountTests
    {
        [Fact]
        public void RegisterNewServiceUserCreatesAccountLinksMailAndMessage()
        {
            TestData.ResetDatabase();
            // These two accounts exist before registration so that the new user can be linked to
            // them.
            PelsatecUser help = TestData.User("Help@Pelsatec.example", 1);
            PelsatecUser theme = TestData.User("Nature@pelsatec.example", 1);

            PelsatecUser user = PelsatecUser.RegisterNewServiceUser("new.member@example.org");

            // The lookup uses upper case, so account lookup must ignore case.
            PelsatecUser found = new PelsatecUser().Find("NEW.MEMBER@example.org");
            Assert.Equal(user.UserID, found.UserID);
            Assert.Equal("SS User", found.Status);
            // A new service account expires three months from today.
            Assert.Equal(DateTime.Today.AddMonths(3), found.ExpirationDate);
            // The reset code has six digits; it appears in the mail as ID=code and again as the
            // message's custom content.
            Assert.InRange(found.ResetPasswordCode, 100000, 999999);
            Assert.True(new Subscription().UserSelfSubscribes(user.UserID));
            var publishers = new Subscription().Find(user.UserID).Select(s => s.PublisherID).ToList();
            Assert.Contains(help.UserID, publishers);
            Assert.Contains(theme.UserID, publishers);

            string mail = TestData.MailTo("new.member@example.org");
            Assert.Contains("Subject: Your new Pelsatec account", mail);
            Assert.Contains("ID=" + found.ResetPasswordCode, mail);
            Message message = new Message().DBFind("WHERE ToUserID = ?id", "", new MySqlParameter("?id", user.UserID)).Single();
            Assert.Equal("Account Creation", message.MessageType);
            Assert.Equal(found.ResetPasswordCode.ToString(), message.CustomContent);
        }
    
        [Fact]
        public void InviteNewUserConnectsBothWaysAndMailsFromTheInviter()
        {
            TestData.ResetDatabase();
            PelsatecUser inviter = TestData.User("ann@example.org");

            PelsatecUser user = PelsatecUser.InviteNewUser("bob@example.org", inviter, true, null, null);

            // FindByInviter returns the users whose InvitedByID is the inviter.
            Assert.Equal(inviter.UserID, new PelsatecUser().FindByInviter(inviter.UserID).Single().InvitedByID);
            Assert.Equal(1, new Subscription().DBCount("WHERE PublisherID = ?a AND SubscriberID = ?b", new MySqlParameter("?a", inviter.UserID), new MySqlParameter("?b", user.UserID)));
            // The parameter values are the same as above, but the placeholders are swapped in the
            // condition, so this counts the link in the other direction.
            Assert.Equal(1, new Subscription().DBCount("WHERE PublisherID = ?b AND SubscriberID = ?a", new MySqlParameter("?a", inviter.UserID), new MySqlParameter("?b", user.UserID)));
            string mail = TestData.MailTo("bob@example.org");
            // The mail is sent from the inviter's own address.
            Assert.Contains("From: ann@example.org", mail);
            Assert.Contains("Subject: Let's share photos through Pelsatec.example", mail);

            // Nobody to name as the inviter: the invitation still goes out, from the default sender.
            PelsatecUser.InviteNewUser("carl@example.org", null, true, null, null);
            Assert.Contains("From: MyAccount@pelsatec.example", TestData.MailTo("carl@example.org"));
        }

        [Fact]
        public void AccountVerifiedByEmailLogsOnlyAccountsStillWithoutPassword()
        {
            TestData.ResetDatabase();
            PelsatecUser online = PelsatecUser.RegisterNewUserOnline("web@example.org", "Web", "User");
            PelsatecUser byMail = PelsatecUser.RegisterNewEmailUser("mail@example.org");

            online.AccountVerifiedByEmail();
            byMail.AccountVerifiedByEmail();

            // Only the account that still had no password gets EMAIL_USER_PASSWORD and a log
            // entry; there is exactly one entry, and it names the online registration.
            Assert.Equal(PelsatecUser.EMAIL_USER_PASSWORD, new PelsatecUser().DBFind(online.UserID).Password);
            LogEntry entry = (LogEntry)new LogEntry().DBFind("", "").Single();
            Assert.Equal("User " + online.UserID + ", web@example.org, has been verified by email", entry.Text);
            Assert.Equal(DateTime.Today, entry.EntryDate.Date);
        }

        [Fact]
        public void FindingAndJudgingUsers()
        {
            TestData.ResetDatabase();
            PelsatecUser ann = TestData.User("ann@example.org");
            ann.LastName = "Smith";
            ann.AltEmailAddr = "annie@example.org";
            ann.Reseller = true;
            ann.ReferralCode = "Ref42";
            ann.ResetPasswordCode = 123456;
            ann.SSVersion = 4.5;
            // Saved so that the lookups below, which read the database, see these fields.
            ann.DBSave();
            PelsatecUser collection = TestData.User("Sea_Views@pelsatec.example", 1);
            PelsatecUser invited = TestData.User("guest@example.org");
            invited.InvitedByID = ann.UserID;
            invited.DBSave();
            new PelsatecUser_Roles { UserID = ann.UserID, Role_Name = "Admin" }.DBSave();
            new PreFree { Email = "guest@example.org" }.DBSave();
            TestData.Subscribe(collection, ann);
            TestData.AddUpload(ann, "a.jpg");

            Assert.Equal(ann.UserID, new PelsatecUser().Find("annie@example.org").UserID);
            // The lookup with a password succeeds for the password TestData.User gives its users
            // and returns null for any other.
            Assert.Equal(ann.UserID, new PelsatecUser().Find("ann@example.org", "secret").UserID);
            Assert.Null(new PelsatecUser().Find("ann@example.org", "wrong"));
            // The reset code matches when given as a string.
            Assert.Equal(ann.UserID, new PelsatecUser().FindByResetCode("123456").UserID);
            // Referral codes match regardless of case.
            Assert.Equal(ann.UserID, new PelsatecUser().FindByReferralCode("ref42").UserID);
            Assert.Equal(invited.UserID, new PelsatecUser().FindByInviter(ann.UserID).Single().UserID);
            Assert.Equal("ann Smith", ann.PublicName);
            // The underscore in the collection's mail name becomes a space in its public name.
            Assert.Equal("Sea Views", collection.PublicName);
            Assert.Equal(new[] { "Admin" }, ann.Roles);
            // The PreFree row carries the invited user's address, yet IsPreFree holds for the
            // inviter and not for the invited user.
            Assert.True(ann.IsPreFree());
            Assert.False(invited.IsPreFree());
            Assert.Equal(1, ann.CountActiveAccounts(ann.UserID));
            Assert.Equal(ann.UserID, new PelsatecUser().WithUploads(DateTime.Today, 0).Single().UserID);
            Assert.Equal(collection.UserID, new PelsatecUser().MostPopularCollections().Single().UserID);
            Assert.True(new PelsatecUser().GetFullListOfThemesWithMineSelected(ann).Single().Selected);
            // The highest SSVersion among all users, here the 4.5 set above.
            Assert.Equal(4.5, new PelsatecUser().GetMaxSSVersion());
        }

        [Fact]
        public void MachineOkTakesAFreeOrStaleMachineSlotOnly()
        {
            TestData.ResetDatabase();
            PelsatecUser user = TestData.User("ann@example.org");

            // The first call claims the free slot and a repeat from the same machine passes, but a
            // second machine is refused while the slot is fresh.
            Assert.True(user.MachineOK("pc-1"));
            Assert.True(user.MachineOK("pc-1"));
            Assert.False(user.MachineOK("pc-2"));
            Assert.Equal(1, new PelsatecUser().MachineCount("pc-1"));

            // An install date two months back counts as stale, so the new machine takes over the
            // slot and is stored.
            user.MachineInstallDate = DateTime.Today.AddMonths(-2);
            user.DBSave();
            Assert.True(user.MachineOK("pc-2"));
            Assert.Equal("pc-2", new PelsatecUser().DBFind(user.UserID).MachineID);
        }

        [Fact]
        public void GetDeletionDateKeepsKeptAccountsAndTakesTheLatestDate()
        {
            TestData.ResetDatabase();
            PelsatecUser collection = TestData.User("c@example.org", 1);
            PelsatecUser advertiser = TestData.User("a@example.org", 2);
            PelsatecUser noEmail = TestData.User("x@example.org");
            // noEmail's changes are never saved, so GetDeletionDate must work from the object's
            // own fields.
            noEmail.EmailAddress = "";
            noEmail.Password = PelsatecUser.NEW_USER_PASSWORD;
            PelsatecUser withPassword = TestData.User("p@example.org");
            PelsatecUser fresh = TestData.User("f@example.org");
            fresh.Password = PelsatecUser.NEW_USER_PASSWORD;
            fresh.ExpirationDate = DateTime.Today.AddDays(3);
            fresh.ResetPasswordExpires = DateTime.Today.AddDays(7);
            fresh.DBSave();

            // MaxValue means the account is never deleted.
            Assert.Equal(DateTime.MaxValue, collection.GetDeletionDate());
            Assert.Equal(DateTime.MaxValue, advertiser.GetDeletionDate());
            Assert.Equal(DateTime.MaxValue, noEmail.GetDeletionDate());
            Assert.Equal(DateTime.MaxValue, withPassword.GetDeletionDate());
            // For an account that still has the new-user password, the latest date wins:
            // expiration in 3 days, reset expiry in 7, so the deletion date is 7 days out.
            Assert.Equal(DateTime.Today.AddDays(7), fresh.GetDeletionDate());

            Payment payment = Payment.GetAccountCreationPayment(fresh);
            payment.PaysThrough = DateTime.Today.AddDays(20);
            payment.DBSave();
            // A payment reaching 20 days out is later still, so it becomes the deletion date.
            Assert.Equal(DateTime.Today.AddDays(20), fresh.GetDeletionDate());
        }

        [Fact]
        public void DeletingAUserRemovesSubscriptionsUploadsAndCreationPayment()
        {
            TestData.ResetDatabase();
            PelsatecUser user = TestData.User("gone@example.org");
            PelsatecUser other = TestData.User("stays@example.org");
            TestData.Subscribe(other, user);
            TestData.AddUpload(user, "gone.jpg");
            Payment.GetAccountCreationPayment(user).DBSave();

            // Deleting the user takes its subscriptions, uploads and creation payment with it,
            // while the other user stays.
            user.DBDelete();

            Assert.Null(new PelsatecUser().DBFind(user.UserID));
            // An empty condition counts every row, so the subscription between the two users is
            // gone as well, since the deleted user was one side of it.
            Assert.Equal(0, new Subscription().DBCount(""));
            Assert.Equal(0, new Upload().DBCount(""));
            Assert.Equal(0, new Payment().DBCount(""));
            Assert.NotNull(new PelsatecUser().DBFind(other.UserID));
        }

        [Fact]
        public void PaidUpHoldsForFreeCollectionsAdvertisersAndCurrentPayments()
        {
            TestData.ResetDatabase();
            Payment payments = new Payment();
            // An explicit false third argument gives a user who needs a payment; the default user,
            // and those made with second argument 1 or 2, are paid up without one.
            PelsatecUser user = TestData.User("u@example.org", 0, false);
            Assert.True(payments.PaidUp(TestData.User("free@example.org")));
            Assert.True(payments.PaidUp(TestData.User("c@example.org", 1, false)));
            Assert.True(payments.PaidUp(TestData.User("a@example.org", 2, false)));
            Assert.False(payments.PaidUp(user));

            Payment expired = Payment.GetAccountCreationPayment(user);
            expired.PaysThrough = DateTime.Today.AddDays(-1);
            expired.DBSave();
            // A payment that ran out yesterday does not count.
            Assert.False(payments.PaidUp(user));
            // A user with no payments gets a placeholder described "Dummy payment" instead of
            // null.
            Assert.Equal("Dummy payment", payments.LastPayment(TestData.User("n@example.org", 0, false)).Description);

            Payment verification = payments.GetEmailVerificationPayment(user);
            // The verification payment runs EMAIL_VERIFICATION_DAYS from today; once saved, it
            // makes the user paid up and becomes the last payment.
            Assert.Equal(DateTime.Today.AddDays(Payment.EMAIL_VERIFICATION_DAYS), verification.PaysThrough);
            verification.DBSave();
            Assert.True(payments.PaidUp(user));
            Assert.Equal("Email Verification", payments.LastPayment(user).Description);
        }

        [Fact]
        public void AuthCodeClaimPaysThroughItsMonthsAndASharedCodeConnectsItsUsers()
        {
            TestData.ResetDatabase();
            PelsatecUser first = TestData.User("first@example.org");
            PelsatecUser second = TestData.User("second@example.org");
            new AuthCode { Code = "GIFT-6", Months = 6 }.DBSave();

            // The code is claimed in lower case, so code lookup must ignore case.
            Payment payment = Payment.GetPurchasedTimePayment(first, "gift-6");
            AuthCode code = AuthCode.GetAuthCode("GIFT-6");
            // The last day of the sixth month after the current one: the first of this month plus
            // 7 months, less one day. A claim made in month 3 runs to the end of month 9.
            DateTime endOfSixthMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(7).AddDays(-1);
            Assert.Equal(endOfSixthMonth, payment.PaysThrough);
            Assert.Equal(endOfSixthMonth, code.GetExpiration());
            Assert.Equal(first.UserID, code.UserID);
            Assert.True(code.AlreadyClaimedBy(first));

            // A second claim of the same code is allowed, and it subscribes the second user to the
            // first as publisher.
            Payment.GetPurchasedTimePayment(second, "GIFT-6");
            Assert.True(code.AlreadyClaimedBy(second));
            Subscription link = new Subscription().Find(second.UserID).Single();
            Assert.Equal(first.UserID, link.PublisherID);
        }

        [Fact]
        public void PurchasedTimeIsNeverShorterThanANewAccounts()
        {
            TestData.ResetDatabase();
            PelsatecUser user = TestData.User("u@example.org");
            // A code that was claimed long ago gives no extra time.
            new AuthCode { Code = "OLD", Months = 1, DateClaimed = new DateTime(2020, 1, 10) }.DBSave();
            DateTime newAccount = Payment.GetAccountCreationPayment(user).PaysThrough;

            // Neither the spent code nor an unknown one yields less than a new account's
            // PaysThrough.
            Assert.Equal(newAccount, Payment.GetPurchasedTimePayment(user, "OLD").PaysThrough);
            Assert.Equal(newAccount, Payment.GetPurchasedTimePayment(user, "UNKNOWN").PaysThrough);
            // A blank AuthCode has no expiration and reports MinValue.
            Assert.Equal(DateTime.MinValue, new AuthCode().GetExpiration());
        }
    }
}
