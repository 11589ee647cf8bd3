/*
 * Exercises Upload against the test database: storing a generated JPEG, deriving its description,
 * hash and thumbnail, building URLs and image controls, converting to and from Photo, blocking,
 * and the statistics and neighbour queries. Each database test resets the tables and makes its own
 * user, so counts and IDs start from nothing. StoredPicture writes a real image file before the
 * row is saved, while TestData.AddUpload saves rows with no file and an empty hash.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web.UI.WebControls;
using MySql.Data.MySqlClient;
using renneTo;
using Xunit;

namespace Pelsatec.Tests
{
    public class UploadTests
    {
        /// <summary>
        /// Order matters here: UserID is set before the unique name and FilePath are taken, and
        /// SetImageHash runs only after the 200x100 solid JPEG has been written to disk.
        /// </summary>
        private static Upload StoredPicture(PelsatecUser user, string clientPath)
        {
            Upload upload = new Upload { UserID = user.UserID, ClientPath = clientPath, ByLine = "Ann", UploadDate = DateTime.Now, Blocked = false };
            upload.Filename = upload.GetUniqueFileName(upload.RepositoryPath);
            using (Bitmap picture = new Bitmap(200, 100))
            {
                using (Graphics g = Graphics.FromImage(picture))
                    g.Clear(Color.SeaGreen);
                picture.Save(Path.GetFullPath(upload.FilePath), ImageFormat.Jpeg);
            }
            upload.Description = upload.DescriptionFromClientPath;
            upload.SetImageHash();
            upload.DBSave();
            return upload;
        }

        [Fact]
        public void UploadIsStoredFoundHashedThumbnailedAndShown()
        {
            TestData.ResetDatabase();
            PelsatecUser user = TestData.User("ann@example.org");

            Upload upload = StoredPicture(user, @"C:\Pictures\Beach No. 3.jpg");

            // GetUniqueFileName is expected to give fifteen digits followed by ".jpg".
            Assert.Matches(@"^\d{15}\.jpg$", upload.Filename);
            // The lookup uses the upper-cased name, so Find is expected to match filenames
            // regardless of case.
            Upload found = new Upload().Find(user.UserID, upload.Filename.ToUpper());
            // The client path "C:\Pictures\Beach No. 3.jpg" gives "Beach": folder, extension and
            // the trailing "No. 3" are dropped.
            Assert.Equal("Beach", found.Description);
            Assert.NotEmpty(found.ImageHash);
            Assert.True(File.Exists(Path.GetFullPath(found.ThumbnailPath)));
            // The 200x100 picture gives a 100x50 thumbnail, half on each side with the aspect
            // ratio kept.
            Assert.Equal(new Size(100, 50), found.Thumbnail.Size);
            Assert.Equal("http://photos.pelsatec.example/uploads/" + user.UserID + "/T_" + upload.Filename, found.ThumbnailURL);
            // The requested size chooses the source: 50 is expected to use the thumbnail URL, 200
            // the full file URL.
            Assert.Equal(found.ThumbnailURL, found.GetImage(50).ImageUrl);
            Assert.Equal(found.FileURL, found.GetImage(200).ImageUrl);
            ImageButton button = (ImageButton)found.GetImageButton("Photo.aspx?x=1", "Next ");
            Assert.Equal("Photo.aspx?x=1&UploadID=" + found.UploadID, button.PostBackUrl);
            // The tooltip is the given prefix, then the description, a newline and the ByLine.
            Assert.Equal("Next Beach\nby Ann", button.ToolTip);

            // Converting keeps the client path as Photo.Filename. A Photo named "userID\filename"
            // maps back to the saved row, and one with no backslash gives null from both ToUpload
            // and GetImageButton.
            Photo photo = found.Convert(new MySqlObject[] { found }).Single();
            Assert.Equal(@"C:\Pictures\Beach No. 3.jpg", photo.Filename);
            Assert.Equal(user.PublicName, photo.From);
            Assert.Equal(found.ImageHash, photo.ImageHash);
            Photo fromSet = new Photo { Filename = user.UserID + "\\" + upload.Filename };
            Assert.Equal(found.UploadID, fromSet.ToUpload(true).UploadID);
            Assert.Null(new Photo { Filename = "no-folder.jpg" }.ToUpload(true));
            Assert.Null(new Photo { Filename = "no-folder.jpg" }.GetImageButton("Photo.aspx", ""));
        }

        [Fact]
        public void ErrorSlideIsAnUnsavedUploadWithIDZero()
        {
            // Folder 0 has no saved row, yet the button is still built and carries UploadID=0.
            Photo slide = new Photo { Filename = "0\\ErrorAnnouncement.gif", Caption = "Error", By = "Pelsatec" };
            ImageButton button = (ImageButton)slide.GetImageButton("Photo.aspx", "");
            Assert.EndsWith("UploadID=0", button.PostBackUrl);
        }

        [Fact]
        public void DescriptionFromClientPathDropsTheNumberAfterNo()
        {
            // "No." followed by a number is dropped only when text comes before it and nothing
            // comes after: "Beach No.3" becomes "Beach", while "No. 5" and "At No.9 Street" stay
            // whole.
            Func<string, string> describe = path => new Upload { ClientPath = path }.DescriptionFromClientPath;
            Assert.Equal("Beach", describe(@"C:\Pics\Beach No. 3.jpg"));
            Assert.Equal("Beach", describe(@"C:\Pics\Beach No.3.jpg"));
            Assert.Equal("Sunset", describe(@"C:\Pics\Sunset.jpg"));
            Assert.Equal("No. 5", describe(@"C:\Pics\No. 5.jpg"));
            Assert.Equal("At No.9 Street", describe(@"C:\Pics\At No.9 Street.jpg"));
        }

        [Fact]
        public void BlockingAnUploadRemovesItsFilesAndDownloads()
        {
            TestData.ResetDatabase();
            PelsatecUser user = TestData.User("ann@example.org");
            Upload upload = StoredPicture(user, @"C:\Pictures\Dog.jpg");
            string thumbnail = Path.GetFullPath(upload.ThumbnailPath);
            // The download refers to the upload only by publisher and filename; blocking is
            // expected to delete it as well.
            new Download { SubscriberID = user.UserID, PublisherID = user.UserID, Filename = upload.Filename, DownloadDate = DateTime.Today }.DBSave();

            // Blocking is done with a plain DBSave; no separate call is needed.
            upload.Blocked = true;
            upload.DBSave();

            Assert.False(File.Exists(Path.GetFullPath(upload.FilePath)));
            Assert.False(File.Exists(thumbnail));
            // An empty filter string counts every download row, so zero means the one saved above
            // is gone.
            Assert.Equal(0, new Download().DBCount(""));
            Assert.Null(new Upload().Find(user.UserID, upload.Filename));
            Assert.True(new Upload().SomeAreBlocked(user.UserID));
            Assert.Empty(new Upload().DBFindRandomFrom(user, 2));
        }

        [Fact]
        public void UploadStatsDuplicatesDaysNeighboursAndPicks()
        {
            TestData.ResetDatabase();
            new Setting();
            PelsatecUser user = TestData.User("ann@example.org");
            Upload a = TestData.AddUpload(user, "a.jpg");
            Upload b = TestData.AddUpload(user, "b.jpg");
            Upload c = TestData.AddUpload(user, "c.jpg");
            // a and b share a hash, so they form one duplicate group: FindDuplicates returns one
            // row and CountDuplicates gives 1, while all three count as uncensored.
            a.ImageHash = b.ImageHash = "same";
            a.DBSave();
            b.DBSave();

            int count = 0;
            DateTime last = DateTime.MinValue;
            new Upload().GetUploadStats(user.UserID, ref count, ref last);
            Assert.Equal(3, count);
            // c was saved last, so its date is the latest.
            Assert.Equal(c.UploadDate.Date, last.Date);
            Assert.Equal(1, new Upload().FindDuplicates().Rows.Count);
            Assert.Equal(1L, new Upload().CountDuplicates());
            Assert.Equal(3L, new Upload().CountUncensored());
            Assert.Equal(new[] { DateTime.Today }, new Upload().GetDaysWithUploads(DateTime.Today, 0));
            // Neighbours follow upload order; a has nothing before it, so GetPreviousID returns
            // a's own ID.
            Assert.Equal(a.UploadID, b.GetPreviousID());
            Assert.Equal(c.UploadID, b.GetNextID());
            Assert.Equal(a.UploadID, a.GetPreviousID());
            // Newest first, limited to 2: c then b.
            Assert.Equal(new[] { c.UploadID, b.UploadID }, new Upload().DBFindRecentFrom(user, 2).Select(u => u.UploadID));
            // The two random picks are expected to be different uploads.
            Assert.Equal(2, new Upload().DBFindRandomFrom(user, 2).Select(u => u.UploadID).Distinct().Count());
            Assert.Equal(3, new Upload().Find(user.UserID, DateTime.Today).Length);
            Assert.False(new Upload().SomeAreBlocked(user.UserID));
        }
    }
}
