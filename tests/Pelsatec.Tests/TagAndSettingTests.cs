/*
 * Covers tagging of uploads, the tag cloud built into web controls, the single settings row,
 * conversation keys and hashing, per-user registry settings and a set of plain row classes. The
 * database tests start from ResetDatabase and save through one instance before reading back
 * through another, so each check passes through the database rather than the object in memory. The
 * conversation key and registry tests use no database.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using Xunit;

namespace Pelsatec.Tests
{
    public class TagAndSettingTests
    {
        [Fact]
        public void TaggingSavesCleanedNamesAndReplacesTheList()
        {
            TestData.ResetDatabase();
            PelsatecUser user = TestData.User("ann@example.org");
            Upload first = TestData.AddUpload(user, "a.jpg");
            Upload second = TestData.AddUpload(user, "b.jpg");

            // Names are lowercased and stripped of non-letters ("C++ Art!" becomes "c art"),
            // "beach" and "Beach" merge into one, and "?!", which strips to nothing, is dropped.
            new Tagging().Save(first.UploadID, user.UserID, "C++ Art!, beach , Beach, ?!");
            new Tagging().Save(second.UploadID, user.UserID, "beach");

            // GetList returns the names sorted and joined with ", ".
            Assert.Equal("beach, c art", new Tagging().GetList(first.UploadID));
            // The second argument names the count column; beach is used on two uploads and c art
            // on one.
            Assert.Equal(new[] { "beach:2", "c art:1" }, new Tag().GetCountedTags(user.UserID, "Uses").Select(t => t.TagName + ":" + t.GetAdditionalColumn("Uses", 0L)));
            // Saving again replaces the whole list, so the first upload keeps only "sky".
            new Tagging().Save(first.UploadID, user.UserID, "Sky");
            Assert.Equal("sky", new Tagging().GetList(first.UploadID));
        }

        [Fact]
        public void TagStatesAndTagCloud()
        {
            TestData.ResetDatabase();
            PelsatecUser publisher = TestData.User("ann@example.org");
            PelsatecUser subscriber = TestData.User("bob@example.org");
            Subscription subscription = TestData.Subscribe(publisher, subscriber);
            Upload tagged = TestData.AddUpload(publisher, "a.jpg");
            TestData.AddUpload(publisher, "untagged.jpg");
            new Tagging().Save(tagged.UploadID, publisher.UserID, "beach, sky");
            new Tagging().Save(TestData.AddUpload(publisher, "b.jpg").UploadID, publisher.UserID, "beach");
            Tag beach = new Tag().GetCountedTags(publisher.UserID, "N").First(t => t.TagName == "beach");
            new SubscriptionTag { SubscriptionID = subscription.SubscriptionID, TagID = beach.TagID, IsWanted = true }.DBSave();

            Tag[] states = new Tag().GetTagStates(subscription.SubscriptionID);
            // Every tag of the publisher is listed, with IsWanted 1 only for beach, which has a
            // SubscriptionTag row; an unknown subscription gives no tags.
            Assert.Equal(new[] { "beach:1", "sky:0" }, states.Select(t => t.TagName + ":" + Convert.ToInt32(t.GetAdditionalColumn("IsWanted", 0))));
            Assert.Empty(new Tag().GetTagStates(999999));

            Panel cloud = new Panel();
            // One LinkButton is added per tag plus one for untagged uploads, each pointing to the
            // page with ?Tag= and the tag ID, or 0 for untagged.
            new Tag().AddTags(publisher.UserID, cloud, "Photos.aspx", ",");
            LinkButton[] links = cloud.Controls.OfType<LinkButton>().ToArray();
            Assert.Equal(new[] { "beach", "sky", Tag.UNTAGGED_NAME }, links.Select(l => l.Text));
            Assert.Equal("Photos.aspx?Tag=" + beach.TagID, links[0].PostBackUrl);
            Assert.Equal("Photos.aspx?Tag=0", links[2].PostBackUrl);
            // The most used tag (beach, two uploads) gets size 24, and the ones used once get 6.
            Assert.Equal(new[] { 24.0, 6.0, 6.0 }, links.Select(l => l.Font.Size.Unit.Value));
            Panel plain = new Panel();
            // With no page given, plain Labels take the place of links.
            new Tag().AddTags(publisher.UserID, plain, "", ",");
            Assert.Equal(3, plain.Controls.OfType<Label>().Count());
        }

        [Fact]
        public void SettingIsDefaultedSavedAndReloadedAsOneRow()
        {
            TestData.ResetDatabase();
            Setting setting = new Setting();
            // Without a stored row the defaults are -1, 50 and 60.
            Assert.Equal(new[] { -1, 50, 60 }, new[] { setting.UploadReviewID, setting.UploadReviewImageSize, setting.UploadReviewPageSize });

            setting.UploadReviewID = 7;
            setting.UploadReviewPageSize = 20;
            setting.Save();
            Setting reloaded = new Setting();
            // Only the changed fields differ on reload; the image size keeps its default 50.
            Assert.Equal(new[] { 7, 50, 20 }, new[] { reloaded.UploadReviewID, reloaded.UploadReviewImageSize, reloaded.UploadReviewPageSize });

            // With two rows present Setting ignores both and uses defaults, and afterwards one row
            // remains.
            new SettingTable { UploadReviewID = 8 }.DBInsert();
            Assert.Equal(-1, new Setting().UploadReviewID);
            Assert.Equal(1L, new SettingTable().DBCount(""));
        }

        [Fact]
        public void ConversationKeyRoundTripsAndMalformedKeysGiveNoValues()
        {
            ConversationKey key = new ConversationKey();
            key.Values["Account"] = "ann@example.org";
            key.Values["Machine"] = "pc-1";
            // The values are serialised and encrypted, so the address never appears in the key
            // text.
            string encrypted = key.EncryptedKey;

            ConversationKey read = new ConversationKey(encrypted);
            Assert.Equal("ann@example.org", read.Values["Account"]);
            Assert.Equal("pc-1", read.Values["Machine"]);
            Assert.DoesNotContain("ann@example.org", encrypted);
            // A pair with no '=' makes the whole key yield no values at all.
            Assert.Empty(new ConversationKey(EncryptValue.encryptNewValue("Account=ann,broken")).Values);

            // The hash is 16 bytes shown as uppercase hex pairs joined by dashes.
            Assert.Equal("90-01-50-98-3C-D2-4F-B0-D6-96-3F-7D-28-E1-7F-72", EasyEncryption.HashString("abc"));
            // 97, 98 and 99 are the ASCII codes of "abc", so hashing the bytes and hashing the
            // string must agree.
            Assert.Equal(EasyEncryption.HashString("abc"), EasyEncryption.HashBytes(new byte[] { 97, 98, 99 }));
            // Fifty draws must stay within both inclusive bounds and be mostly distinct.
            int[] numbers = Enumerable.Range(0, 50).Select(i => EncryptValue.GenerateRandomNumber(100000, 999999)).ToArray();
            Assert.All(numbers, n => Assert.InRange(n, 100000, 999999));
            Assert.True(numbers.Distinct().Count() > 40);
        }

        [Fact]
        public void RegistryGetsSetsAndDeletesPerUserSettings()
        {
            SharedCode.Registry registry = new SharedCode.Registry();
            // Values of any type are stored as text, so 42 reads back as "42" and true as "True".
            registry.SetKey("TestSetting", "value");
            Assert.Equal("value", new SharedCode.Registry().GetKey("TestSetting"));
            registry.SetKey("TestSetting", 42);
            Assert.Equal("42", registry.GetKey("TestSetting"));
            registry.SetKey("TestSetting", true);
            Assert.Equal("True", registry.GetKey("TestSetting"));
            registry.Delete("TestSetting");
            // Deleting a key that is already gone does not throw, and a missing key reads as "".
            registry.Delete("TestSetting");
            Assert.Equal("", registry.GetKey("TestSetting"));
            // The settings live under a per-user key in the SOFTWARE branch, which must exist
            // after these writes.
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Contoso Ltd\Pelsatec"));
        }

        [Fact]
        public void PlainRowsSaveAndLoad()
        {
            TestData.ResetDatabase();
            Message message = new Message { ToUserID = 3, Subject = "Hi", MessageType = "Note", SentOnDate = DateTime.Today };
            message.DBSave();
            Assert.Equal("Hi", new Message().DBFind(message.MessageID).Subject);
            new EmailChange { ID = 5, UserID = 3, NewEmail = "new@example.org", Expires = DateTime.Today }.DBSave();
            Assert.Equal("new@example.org", new EmailChange().DBFind("WHERE UserID = 3", "").Single().NewEmail);
            new Spam { Email = "spam@example.org", DateSent = DateTime.Today, Error = "bounced" }.DBSave();
            Assert.Equal("bounced", new Spam().DBFind("WHERE Email = ?e", "", new MySqlParameter("?e", "spam@example.org")).Single().Error);
            // Amount3 is left unset and reads back as 0.
            Item item = new Item { Kind = "Plan", Name = "Year", Months2 = 12, Amount2 = 19.99m, Current = true };
            item.DBSave();
            Item loadedItem = new Item().DBFind(item.ID);
            Assert.Equal(19.99m, loadedItem.Amount2);
            Assert.Equal(0m, loadedItem.Amount3);
            Assert.True(loadedItem.Current);
            new Capability { Name = "Upload", UserType = 1 }.DBSave();
            Capability capability = new Capability().DBFind("WHERE Name = 'Upload'", "").Single();
            Assert.Equal(1, capability.UserType);
            PreFree preFree = new PreFree { Email = "early@example.org" };
            preFree.DBSave();
            Assert.Equal("early@example.org", new PreFree().DBFind(preFree.ID).Email);
            AuthCodeUse use = new AuthCodeUse { UserID = 3, AuthCodeID = 9 };
            use.DBSave();
            Assert.Equal(9, new AuthCodeUse().DBFind(use.ID).AuthCodeID);
            new PelsatecUser_Roles { UserID = 3, Role_Name = "Admin" }.DBSave();
            // FindUserRoles returns the role names saved for that user.
            Assert.Equal(new[] { "Admin" }, new PelsatecUser_Roles().FindUserRoles(3));
        }
    }
}
