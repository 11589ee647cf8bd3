/*
 * Runs Exchange, the client's sync, against a local web service whose rows live in a MySQL
 * database, and checks what each run leaves behind. That includes the Photoset.xml manifest and
 * picture files in NowPlaying, the account's upload rows, the photo frame folder, the installer
 * and the registry error and update keys. xUnit creates a new instance for each test, so the
 * constructor resets the database, recreates the publishing user, clears the registry keys an
 * earlier run could leave and points every folder key at a fresh temporary root. A picture is
 * published by adding an upload row and writing the file where the service serves it. Sync then
 * runs one whole exchange and returns the last status text.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp;
using MySql.Data.MySqlClient;
using Pelsatec.Photos;
using Pelsatec.PelsatecWeb4;
using Pelsatec.Tests;
using Xunit;

namespace Pelsatec.ScreenSaver.Tests
{
    /// <summary>
    /// The sync against the web-service stand-in on 127.0.0.1:8089 (tests/services.sh starts it),
    /// whose rows are in the pelsatec_service database.
    /// </summary>
    public class SyncTests
    {
        /// <summary>
        /// Connection for the database that holds the service's rows; the constructor hands it to
        /// PelsatecUser before any row is touched.
        /// </summary>
        private const string SERVICE_DB = "server=127.0.0.1;port=3307;database=pelsatec_service;uid=pelsatec;pwd=pelsatec;SslMode=Disabled";
        private readonly SharedCode.Registry registry = new SharedCode.Registry();
        /// <summary>
        /// A temporary root for this instance; NowPlaying, MyPictures, Install and the frame folder
        /// are created beneath it, so no test sees another's files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "pelsatec-tests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A random account name, so the sync always registers a new user. It is stored upper-cased
        /// in the registry while the lookups use the lower-case form, which relies on account
        /// lookup ignoring case.
        /// </summary>
        private readonly string account = Guid.NewGuid().ToString("N") + "@example.org";
        /// <summary>
        /// The publisher of every test photo; a newly registered account receives its uploads, as
        /// the first test shows.
        /// </summary>
        private readonly PelsatecUser help;

        public SyncTests()
        {
            // No config file is read here: SharedCode's rows fall back to this connection.
            new PelsatecUser(SERVICE_DB);
            // The reset runs before any user is created, so each test starts with only the rows it
            // adds.
            TestData.ResetDatabase();
            help = TestData.User("Help@Pelsatec.example", 1);
            // These keys outlive the test. A leftover LastUpdate would make the next sync skip
            // fetching, a leftover PreviousError would force fetching, and RunInstaller would make
            // the launcher act. Photo frame and logging settings would also carry over.
            foreach (string key in new[] { "LastUpdate", "PreviousError", "RunInstaller", "Last File Considered for Upload", "Old Hashes Clearable", "PhotoFrame_Support", "PhotoFrame_LimitCount", "PhotoFrame_KeepCount", "PhotoFrame_Location", "DoLogging" })
                registry.Delete(key);
            // SiteName is the service's host and port; the error test points it at a port where
            // nothing listens.
            registry.SetKey("SiteName", "127.0.0.1:8089");
            registry.SetKey("AccountName", account.ToUpper());
            registry.SetKey("NowPlaying", Folder("NowPlaying"));
            registry.SetKey("PhotoFolder", Folder("MyPictures"));
            registry.SetKey("InstallDir", Folder("Install"));
        }

        private string Folder(string name)
        {
            string folder = Path.Combine(root, name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Writes a 96×64 JPEG filled with one colour, creating its folder first.
        /// </summary>
        private static void Picture(string path, Color color)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (Bitmap picture = new Bitmap(96, 64))
            {
                using (Graphics g = Graphics.FromImage(picture))
                    g.Clear(color);
                picture.Save(path, ImageFormat.Jpeg);
            }
        }

        /// <summary>
        /// Adds the upload row, then writes its picture under the service's uploads folder in a
        /// subfolder named by the publisher's UserID, which is where the service finds the files it
        /// serves.
        /// </summary>
        private Upload Publish(PelsatecUser publisher, string name)
        {
            Upload upload = TestData.AddUpload(publisher, name + ".jpg", name);
            Picture(Path.Combine(TestData.Root, ".testdata", "service", "uploads", publisher.UserID.ToString(), upload.Filename), Color.SteelBlue);
            return upload;
        }

        /// <summary>
        /// Runs Exchange as the options dialog does: on a worker thread, reporting to the dialog's
        /// status box, while this thread runs the dialog's messages.
        /// </summary>
        private string Sync(bool now = true)
        {
            using (Form dialog = new Form())
            using (TextBox status = new TextBox())
            {
                dialog.Controls.Add(status);
                // The dialog gets its window handle here, before the worker thread that reports to
                // it is started.
                dialog.CreateControl();
                Thread sync = new Thread(delegate () { new Exchange(now, status, dialog).DoWork(); });
                sync.Start();
                // This thread pumps messages every 10 ms until the worker ends, so updates sent to
                // the status box from the worker are handled. The returned text is whatever the
                // sync wrote last.
                while (sync.IsAlive)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                return status.Text;
            }
        }

        /// <summary>
        /// With no argument this is the NowPlaying folder itself; callers pass UserID/Filename with
        /// a forward slash.
        /// </summary>
        private string NowPlaying(string file = "")
        {
            return Path.Combine(root, "NowPlaying", file);
        }

        private string[] Photoset()
        {
            // Reads the manifest the sync wrote and returns its filenames sorted, so the
            // assertions don't depend on manifest order.
            return PhotoInfo.FromText(File.ReadAllText(NowPlaying("Photoset.xml"))).Photos.Select(p => p.Filename).OrderBy(f => f).ToArray();
        }

        private Upload[] MyUploads()
        {
            // The test account's upload rows, lowest UploadID first.
            return new Upload().DBFind("WHERE UserID = ?id", "ORDER BY UploadID", new MySqlParameter("?id", new PelsatecUser().Find(account).UserID));
        }

        private static string Local(Upload upload)
        {
            // Builds the manifest form of a received photo, UserID\Filename with a backslash, the
            // way Photoset entries are written.
            return upload.UserID + "\\" + upload.Filename;
        }

        [Fact]
        public void FirstSyncCreatesTheAccountAndFetchesThePhotoSet()
        {
            Upload first = Publish(help, "first");
            Upload second = Publish(help, "second");
            Upload lost = Publish(help, "lost");
            // The row stays but its file is gone from the server, so the manifest still lists the
            // photo while its download fails.
            File.Delete(Path.Combine(TestData.Root, ".testdata", "service", "uploads", help.UserID.ToString(), lost.Filename));

            Assert.Equal("Pelsatec Sync is finished.", Sync());

            PelsatecUser user = new PelsatecUser().Find(account);
            Assert.Equal("SS User", user.Status);
            // The first sync registers the account and records the client's version on it.
            Assert.Equal(4.11, user.SSVersion);
            Assert.Equal(new[] { Local(first), Local(lost), Local(second) }, Photoset());
            Assert.True(File.Exists(NowPlaying(help.UserID + "/" + first.Filename)));
            Assert.True(File.Exists(NowPlaying(help.UserID + "/" + second.Filename)));
            // The server could not serve this one: no empty file stands in for it.
            Assert.False(File.Exists(NowPlaying(help.UserID + "/" + lost.Filename)));
            Assert.Equal("", registry.GetKey("PreviousError"));
            Assert.NotEqual("", registry.GetKey("LastUpdate"));
        }

        [Fact]
        public void PhotoDroppedFromTheManifestIsRemovedAndTheOthersKept()
        {
            Upload kept = Publish(help, "kept");
            Upload dropped = Publish(help, "dropped");
            Sync();
            string keptFile = NowPlaying(help.UserID + "/" + kept.Filename);
            // An old write time marks the file; if the second sync rewrote it, the check below
            // would see a newer time.
            File.SetLastWriteTime(keptFile, new DateTime(2020, 1, 1));

            // A blocked upload drops out of the manifest on the next sync.
            dropped.Blocked = true;
            dropped.DBSave();
            Sync();

            Assert.Equal(new[] { Local(kept) }, Photoset());
            Assert.False(File.Exists(NowPlaying(help.UserID + "/" + dropped.Filename)));
            Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTime(keptFile));
        }

        [Fact]
        public void NewPictureIsUploadedAndAMovedOneUpdatedNotUploadedAgain()
        {
            string picture = Path.Combine(root, "MyPictures", "Holiday No. 1.jpg");
            Picture(picture, Color.Orange);
            // A non-picture file in the same folder must be skipped, so exactly one upload is
            // expected.
            File.WriteAllText(Path.Combine(root, "MyPictures", "notes.txt"), "not a picture");

            Sync();
            Upload upload = MyUploads().Single();
            Assert.Equal(picture, upload.ClientPath);
            Assert.Equal(32, upload.ImageHash.Length);
            // Asks the service for the manifest directly, with a key built from the same account,
            // machine ID and version. This checks that the server's history holds the local path
            // of the uploaded picture.
            ConversationKey key = new ConversationKey();
            key.Values["Account"] = account;
            key.Values["Machine"] = new Fingerprint().MachineID();
            key.Values["Versions"] = "4.11";
            Service_4_00 service = new Service_4_00 { Url = "http://127.0.0.1:8089/Service_4_00.asmx" };
            Assert.Equal(new[] { picture }, service.GetManifest(key.EncryptedKey).History.Select(p => p.ClientPath));

            // The same file name in a new subfolder: the sync must treat it as the same picture
            // and update ClientPath instead of uploading it again. The third sync checks that no
            // second row appears later.
            string moved = Path.Combine(root, "MyPictures", "2024", "Holiday No. 1.jpg");
            Directory.CreateDirectory(Path.GetDirectoryName(moved));
            File.Move(picture, moved);
            Sync();
            Assert.Equal(moved, MyUploads().Single().ClientPath);
            Sync();
            Assert.Single(MyUploads());
        }

        [Fact]
        public void WithinSixHoursNothingIsFetchedUnlessNowOrAPreviousError()
        {
            Publish(help, "first");
            Sync();
            Upload later = Publish(help, "later");
            new Download().Execute("DELETE FROM Download");

            // The LastUpdate from the first sync is recent, so a scheduled run (not now) ends
            // normally without fetching the new upload.
            Assert.Equal("Pelsatec Sync is finished.", Sync(false));
            Assert.DoesNotContain(Local(later), Photoset());

            // A stored error forces the run even within the six hours, and a successful run clears
            // it.
            registry.SetKey("PreviousError", "Unable to connect");
            Sync(false);
            Assert.Contains(Local(later), Photoset());
            Assert.Equal("", registry.GetKey("PreviousError"));
        }

        [Fact]
        public void ReceivedPhotosReachThePhotoFrameAndKeepCountHolds()
        {
            // Three photos against a keep count of 2, so the frame must end up with exactly two of
            // them.
            Upload[] uploads = { Publish(help, "a"), Publish(help, "b"), Publish(help, "c") };
            registry.SetKey("PhotoFrame_Support", true);
            registry.SetKey("PhotoFrame_LimitCount", true);
            registry.SetKey("PhotoFrame_KeepCount", "2");
            string frame = Folder("Frame");
            registry.SetKey("PhotoFrame_Location", frame);

            // The photos that a sync receives are staged for the frame and copied to it once
            // they are all in; the next sync, with nothing staged, keeps what the frame has.
            for (int run = 0; run < 2; run++)
            {
                Assert.Equal("Pelsatec Sync is finished.", Sync());
                Assert.Equal("", registry.GetKey("PreviousError"));
                // Frame files are named UserID_Filename. The check below turns a name such as
                // 5_a.jpg back into NowPlaying/5/a.jpg by replacing every underscore, so it holds
                // only for filenames without one.
                string[] onFrame = Directory.GetFiles(frame).Select(Path.GetFileName).ToArray();
                Assert.Equal(2, onFrame.Length);
                Assert.All(onFrame, name => Assert.Contains(name, uploads.Select(u => u.UserID + "_" + u.Filename)));
                Assert.All(onFrame, name => Assert.Equal(new FileInfo(NowPlaying(name.Replace('_', '/'))).Length, new FileInfo(Path.Combine(frame, name)).Length));
                // The staging folder sits under the root beside NowPlaying. GetFiles throws if the
                // folder is missing, so it must exist and be empty after each run.
                Assert.Empty(Directory.GetFiles(Path.Combine(root, "Photo Frame Staging")));
            }
        }

        /// <summary>
        /// Compiles a tiny executable that appends one "ran" line to installed.txt in its own
        /// folder. Each run adds a line, so the file's content shows how many times it ran.
        /// </summary>
        private static void WriteInstaller(string path)
        {
            CompilerParameters options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = path };
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(options,
                "class Installer { static void Main() { System.IO.File.AppendAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"installed.txt\", \"ran\\n\"); } }");
            Assert.Empty(results.Errors);
        }

        private static void RunLauncher()
        {
            // Mono writes registry changes to disk a little later; the launcher must see them now.
            using (Microsoft.Win32.RegistryKey settings = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Contoso Ltd\Pelsatec"))
                settings.Flush();
            // The launcher is started from the test output folder without the shell, and must exit
            // within a minute.
            using (Process launcher = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelsatecInstallerLauncher.exe")) { UseShellExecute = false }))
                Assert.True(launcher.WaitForExit(60000));
        }

        [Fact]
        public void NewerVersionBringsTheInstallerThatTheLauncherRunsOnce()
        {
            // The installer goes where the service serves it, and a publisher version above the
            // client's marks an update as available.
            WriteInstaller(Path.Combine(TestData.Root, ".testdata", "service", "PelsatecSetup.exe"));
            help.SSVersion = 9.0;
            help.DBSave();
            string installed = Path.Combine(root, "Install", "installed.txt");

            // RunInstaller was deleted in the constructor, so before any sync the launcher
            // installs nothing.
            RunLauncher();
            Assert.False(File.Exists(installed));

            Sync();
            // The sync places the installer in InstallDir as Pelsatec.exe and sets RunInstaller.
            // Run from there, the installer writes installed.txt into the Install folder checked
            // above.
            Assert.True(File.Exists(Path.Combine(root, "Install", "Pelsatec.exe")));
            Assert.Equal("true", registry.GetKey("RunInstaller").ToLower());

            // Once run, the launcher clears RunInstaller, so a second start runs nothing.
            RunLauncher();
            RunLauncher();
            // Exactly one line proves that the two launches ran the installer only once.
            Assert.Equal("ran\n", File.ReadAllText(installed));
        }

        [Fact]
        public void UnreachableServerOrRefusedMachineLeavesPreviousErrorAndNoManifest()
        {
            // Nothing listens on this port, so the sync fails, stores its error and writes no
            // manifest.
            registry.SetKey("SiteName", "127.0.0.1:9");
            Sync();
            Assert.NotEqual("", registry.GetKey("PreviousError"));
            Assert.False(File.Exists(NowPlaying("Photoset.xml")));

            registry.SetKey("SiteName", "127.0.0.1:8089");
            // The account exists beforehand, bound to another machine installed today; a recent
            // install date keeps that machine slot taken (see MachineOK in AccountTests).
            PelsatecUser user = TestData.User(account);
            user.MachineID = "another-computer";
            user.MachineInstallDate = DateTime.Today;
            user.DBSave();
            Publish(help, "first");
            Sync();
            Assert.Contains("in use on another computer", registry.GetKey("PreviousError"));
            Assert.False(File.Exists(NowPlaying("Photoset.xml")));
        }
    }
}
