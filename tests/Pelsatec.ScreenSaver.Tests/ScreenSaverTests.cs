/*
 * Checks the screen saver's parts one at a time: reading a photoset manifest into PhotoInfo, the
 * full-screen ScreenSaverForm cycling through photos or falling back to its default texts, and the
 * OptionsForm saving every setting through SharedCode.Registry and reading it back. It also checks
 * the static Log and the drawing done by PhotoByView. The forms take their folders and flags from
 * registry keys that outlive any one test, and Log keeps its directory in a static property, so
 * tests in this assembly are not run in parallel. Every test that needs files gets a fresh
 * temporary folder from NewFolder, so nothing left by an earlier run is picked up.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Pelsatec.Photos;
using Pelsatec.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelsatec.ScreenSaver.Tests
{
    public class ScreenSaverTests
    {
        // Photoset.xml as Exchange writes it: the serialized photos between <Photoset> lines.
        private const string PHOTOSET = @"<Photoset>
  <Photo>
    <Filename>7\one.jpg</Filename>
    <From>Ann Smith</From>
    <By>Ann</By>
    <Caption>Lake</Caption>
  </Photo>
  <Photo>
    <Filename>7\two.jpg</Filename>
    <From>Bob Brown</From>
  </Photo>
</Photoset>
";

        /// <summary>
        /// Returns a new, empty directory under the temp path, named by a GUID in "N" form (32 hex
        /// digits, no hyphens), so each call gives a folder of its own; the folder is not removed
        /// afterwards.
        /// </summary>
        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pelsatec-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void PhotoInfoReadsThePhotosetThatExchangeWrites()
        {
            // FromText parses the manifest from a string, so this check needs no file.
            PhotoInfo info = PhotoInfo.FromText(PHOTOSET);

            // Photos come back in document order, and Filename keeps the backslash-separated path
            // relative to the now-playing folder exactly as written.
            Assert.Equal(new[] { @"7\one.jpg", @"7\two.jpg" }, info.Photos.Select(p => p.Filename));
            ClientPhoto one = info.FindPhoto(@"7\one.jpg");
            Assert.Equal(new[] { "Lake", "Ann", "Ann Smith" }, new[] { one.Caption, one.By, one.From });
            ClientPhoto two = info.FindPhoto(@"7\two.jpg");
            // A Photo element without Caption or By gives null for those properties, not an empty
            // string.
            Assert.Null(two.Caption);
            Assert.Null(two.By);
            // Lookup is case-sensitive: a name that differs only in letter case finds nothing.
            Assert.Null(info.FindPhoto(@"7\ONE.jpg"));
        }

        [Fact]
        public void ScreenSaverShowsThePhotosInTurnAndTheDefaultTextsWithoutThem()
        {
            // The folder mirrors the manifest: each Filename such as 7\one.jpg must exist relative
            // to NowPlaying, so the subfolder is created before the two 64×48 JPEGs are saved into
            // it.
            string nowPlaying = NewFolder();
            Directory.CreateDirectory(Path.Combine(nowPlaying, "7"));
            foreach (string name in new[] { "one", "two" })
                using (Bitmap picture = new Bitmap(64, 48))
                    picture.Save(Path.Combine(nowPlaying, "7", name + ".jpg"), ImageFormat.Jpeg);
            File.WriteAllText(Path.Combine(nowPlaying, "Photoset.xml"), PHOTOSET);
            // The form reads its settings from these registry keys, and the keys outlive this
            // Registry object, so whatever an earlier test wrote is still there unless it is
            // overwritten here.
            SharedCode.Registry registry = new SharedCode.Registry();
            registry.SetKey("NowPlaying", nowPlaying);
            // The screen saver's own sync then has nothing to do (the 6-hour rule).
            registry.SetKey("LastUpdate", DateTime.Now.ToString());
            // A stored PreviousError makes a sync run even within the six hours (see SyncTests),
            // so it is removed to keep the form's own sync idle.
            registry.Delete("PreviousError");

            using (ScreenSaverForm form = new ScreenSaverForm(Screen.PrimaryScreen))
            {
                Assert.Equal(Screen.PrimaryScreen.Bounds, form.Bounds);
                Assert.True(form.TopMost);
                // Labels are taken in Controls order; the asserts treat the first as the caption
                // line and the second as the line below it.
                Label[] labels = form.Controls.OfType<Label>().ToArray();
                PictureBox picture = form.Controls.OfType<PictureBox>().Single();
                // Nothing is shown until ShowNextPhoto is called; the first call picks the first
                // manifest entry.
                form.ShowNextPhoto();
                Assert.Equal(@"7\one.jpg", form.CurrentPhoto.Filename);
                Assert.Equal("Lake", labels[0].Text);
                Assert.NotNull(picture.Image);
                // Passes only if the box's image is taller for its width than the 64×48 source:
                // for a 640-pixel-wide image the height must exceed 480.
                Assert.True(picture.Image.Height > 48 * picture.Image.Width / 64);
                form.ShowNextPhoto();
                Assert.Equal(@"7\two.jpg", form.CurrentPhoto.Filename);
                // After the second and last photo the sequence wraps back to the first.
                form.ShowNextPhoto();
                Assert.Equal(@"7\one.jpg", form.CurrentPhoto.Filename);
            }

            // A new empty folder has no Photoset.xml and no pictures, which is the case where the
            // form shows its defaults.
            registry.SetKey("NowPlaying", NewFolder());
            using (ScreenSaverForm form = new ScreenSaverForm(Screen.PrimaryScreen))
            {
                form.ShowNextPhoto();
                // With nothing to show, CurrentPhoto stays null and the call does not throw.
                Assert.Null(form.CurrentPhoto);
                Label[] labels = form.Controls.OfType<Label>().ToArray();
                Assert.Equal("Pelsatec for Windows - A Windows Live Spaces screensaver", labels[0].Text);
                Assert.StartsWith("Windows Live Spaces - Friends' pictures screensaver for Windows!", labels[1].Text);
                // The fallback paints a background image on the form itself while the picture box
                // stays empty.
                Assert.NotNull(form.BackgroundImage);
                Assert.Null(form.Controls.OfType<PictureBox>().Single().Image);
            }
        }

        /// <summary>
        /// Searches the form and all nested containers for a control with this Name; Single throws
        /// when none or several match, and the cast throws when the control is of another type.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        [Fact]
        public void OptionsDialogSavesEverySettingAndReloadsIt()
        {
            SharedCode.Registry registry = new SharedCode.Registry();
            // The two arrays run in parallel: text box i is saved under key i, with the value
            // "value i".
            string[] texts = { "txtSiteName", "txtAccountName", "txtPhotoFolder", "txtNowPlaying", "txtInstallDir", "txtPhotoFrameKeepCount", "txtPhotoFrameLocation" };
            string[] keys = { "SiteName", "AccountName", "PhotoFolder", "NowPlaying", "InstallDir", "PhotoFrame_KeepCount", "PhotoFrame_Location" };
            using (OptionsForm form = new OptionsForm())
            {
                // Showing the form raises its Load event, so the controls hold the stored settings
                // before they are changed or checked.
                form.Show();
                for (int i = 0; i < texts.Length; i++)
                    Find<TextBox>(form, texts[i]).Text = "value " + i;
                Find<CheckBox>(form, "chkPhotoFrameSupport").Checked = true;
                Find<CheckBox>(form, "chkPhotoFrameLimitCount").Checked = true;
                Find<CheckBox>(form, "chkDoLogging").Checked = true;
                // Clicking OK saves the settings; the form is then disposed and the values are
                // read back through a separate Registry object.
                Find<Button>(form, "btnOK").PerformClick();
            }
            for (int i = 0; i < keys.Length; i++)
                Assert.Equal("value " + i, registry.GetKey(keys[i]));
            // The flag may be stored as "True" or "true", so it is compared in lower case.
            Assert.Equal("true", registry.GetKey("PhotoFrame_Support").ToLower());
            Assert.Equal("true", registry.GetKey("PhotoFrame_LimitCount").ToLower());
            // A checked logging box stores some non-empty value, and an unchecked one stores the
            // empty string, as the last step of this test shows.
            Assert.NotEqual("", registry.GetKey("DoLogging"));

            using (OptionsForm form = new OptionsForm())
            {
                form.Show();
                Assert.Equal("value 0", Find<TextBox>(form, "txtSiteName").Text);
                Assert.True(Find<CheckBox>(form, "chkPhotoFrameSupport").Checked);
                Find<CheckBox>(form, "chkDoLogging").Checked = false;
                Find<TextBox>(form, "txtSiteName").Text = "dropped";
                // Cancel must leave the stored values untouched, both the changed site name and
                // the unchecked logging box.
                Find<Button>(form, "btnCancel").PerformClick();
            }
            Assert.Equal("value 0", registry.GetKey("SiteName"));
            Assert.NotEqual("", registry.GetKey("DoLogging"));

            using (OptionsForm form = new OptionsForm())
            {
                form.Show();
                // A non-empty DoLogging reloads as a checked box.
                Assert.True(Find<CheckBox>(form, "chkDoLogging").Checked);
                Find<CheckBox>(form, "chkDoLogging").Checked = false;
                Find<Button>(form, "btnOK").PerformClick();
            }
            Assert.Equal("", registry.GetKey("DoLogging"));
        }

        [Fact]
        public void LogWritesOnlyWithADirectoryPath()
        {
            string folder = Path.Combine(NewFolder(), "Log");
            // An empty DirectoryPath turns logging off: nothing is written and the folder is not
            // created.
            Log.DirectoryPath = string.Empty;
            Log.WriteLine("not written");
            Assert.False(Directory.Exists(folder));

            Log.DirectoryPath = folder;
            try
            {
                Log.WriteLine("first");
                Log.WriteLine("second");
            }
            finally
            {
                // Log's directory is static, so it is reset even if writing fails; this keeps
                // later tests from logging into this folder.
                Log.DirectoryPath = string.Empty;
            }
            // Both lines go into one file in the folder; Single fails if the log was split across
            // files.
            string[] lines = File.ReadAllLines(Directory.GetFiles(folder).Single());
            Assert.Equal(2, lines.Length);
            // Each line starts with the date in yyyy-MM-dd form and ends with the message after
            // two spaces.
            Assert.EndsWith("  first", lines[0]);
            Assert.StartsWith(DateTime.Today.ToString("yyyy-MM-dd"), lines[1]);
        }

        /// <summary>
        /// Renders a PhotoByView for a photo that has only By and From set, in white 12-point
        /// sans-serif on a black 200×40 canvas. It returns the PNG bytes so that two renderings can
        /// be compared byte for byte.
        /// </summary>
        private static byte[] DrawBy(string by, string from)
        {
            // The photo wraps a bare Photo element, so only the two properties set here carry
            // text.
            ClientPhoto photo = new ClientPhoto(new System.Xml.XmlDocument().CreateElement("Photo")) { By = by, From = from };
            using (Bitmap canvas = new Bitmap(200, 40))
            using (Graphics g = Graphics.FromImage(canvas))
            using (PhotoByView<ClientPhoto> view = new PhotoByView<ClientPhoto> { DisplayPhoto = photo, Size = canvas.Size, TextBrush = new SolidBrush(Color.White), ViewFont = new Font(FontFamily.GenericSansSerif, 12) })
            using (MemoryStream png = new MemoryStream())
            {
                g.Clear(Color.Black);
                view.Paint(new PaintEventArgs(g, new Rectangle(Point.Empty, canvas.Size)));
                canvas.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        [Fact]
        public void PhotoByViewDrawsByBeforeFrom()
        {
            // With By set, From makes no difference to the drawing; From shows only when By is
            // absent.
            Assert.Equal(DrawBy("Ann", null), DrawBy("Ann", "Bob Brown"));
            Assert.NotEqual(DrawBy("Ann", null), DrawBy(null, "Bob Brown"));
            // The same input gives the same bytes, so the inequalities here come from the text and
            // not from rendering noise.
            Assert.Equal(DrawBy(null, null), DrawBy(null, null));
            Assert.NotEqual(DrawBy(null, null), DrawBy(null, "Bob Brown"));
        }
    }
}
