/*
 * Runs one sync pass between this machine and the Pelsatec web service. It reads its settings from
 * the registry, fetches a manifest, and mirrors the server's photo set into the Now Playing
 * folder. It then uploads local pictures the server lacks and can copy received photos to a
 * digital picture frame. DoWork drives the order: manifest, DownloadFiles (save manifest, prune,
 * request missing photos asynchronously, fetch installer), UploadFiles, a wait for outstanding
 * downloads, then SyncPhotoFrame. Downloads finish in pelsatecService_ServePhotoCompleted, which
 * shares downloadsRequested with DoWork's wait loop, and registry keys carry state between runs
 * (LastUpdate, PreviousError, the upload bookmark).
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SharedCode;
using Pelsatec.PelsatecWeb4;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

namespace Pelsatec
{
	/// <summary>
	/// An instance serves one DoWork call; the fields below are filled from the registry at the
	/// start of DoWork and then read by the helper methods and by the download completion handler.
	/// </summary>
	public class Exchange
	{
		private const string SOFTWARE_VERSION = "4.11";
		/// <summary>
		/// When true, DoWork connects even if the last successful exchange was less than six hours
		/// ago.
		/// </summary>
		private bool now = false;
        private TextBox txtStatus;
		private Form mainForm;
		private SharedCode.Registry myRegistry = new SharedCode.Registry();
        private string logPath;
        /// <summary>
        /// Set in DoWork from the DoLogging registry key; any non-empty value turns logging on,
        /// whatever the text says.
        /// </summary>
        private bool doLogging;
        /// <summary>
        /// Int32.MaxValue means no limit; it is replaced only when PhotoFrame_LimitCount reads
        /// "true" and PhotoFrame_KeepCount is non-empty.
        /// </summary>
        int PhotoFrame_KeepCount = Int32.MaxValue;
        string PhotoFrame_Location = String.Empty;
        /// <summary>
        /// True only when the PhotoFrame_Support key reads "true" in any letter case; it also
        /// decides whether the completion handler stages photos.
        /// </summary>
        bool PhotoFrame_Support = false;

        private string NowPlayingFolder = String.Empty;
        /// <summary>
        /// Filenames requested but not yet written; DownloadMissingFiles adds, the completion
        /// handler removes and DoWork polls the count, so additions and removals lock the list.
        /// </summary>
        private List<string> downloadsRequested = new List<string>();

        /// <summary>
        /// statusTextBox and form may be null, in which case SetText shows nothing and the sync
        /// still runs.
        /// </summary>
        public Exchange(bool _now, TextBox statusTextBox, Form form)
		{
			now = _now;
			this.txtStatus = statusTextBox;
			this.mainForm = form;
        }

        public void DoWork()
		{
			try
			{
				SetText(txtStatus, "Beginning Pelsatec Sync");

                // Local copy, so a PreviousError flag can force a connection without changing the
                // constructor's setting.
                bool doNow = now;

                // determine logging state
                doLogging = myRegistry.GetKey("DoLogging") != String.Empty;

                // determine photo frame presence and location
                PhotoFrame_Support = myRegistry.GetKey("PhotoFrame_Support").ToLower() == "true";
                string keepCountString = myRegistry.GetKey("PhotoFrame_KeepCount");
                if ((keepCountString != String.Empty) && (myRegistry.GetKey("PhotoFrame_LimitCount").ToLower() == "true"))
                {
                    // TryParse leaves 0 in PhotoFrame_KeepCount when the text is not a number.
                    Int32.TryParse(keepCountString, out PhotoFrame_KeepCount);
                }
                PhotoFrame_Location = myRegistry.GetKey("PhotoFrame_Location");

				WriteToLog("-------------------------------");
                WriteToLog("Exchanger invoked");

                NowPlayingFolder = myRegistry.GetKey("NowPlaying");

                // check to see if previous exchange had an error.  If so, we'll try to reconnect no matter what.
                if (myRegistry.GetKey("PreviousError") != String.Empty)
                {
                    // PreviousError is written by the catch below, GetManifest, RemoveExtraFiles
                    // and SaveManifestLocally; clearing it here means only one following run is
                    // forced.
                    Console.WriteLine("Last run resulted in an error, so this run will be sure to connect");
                    WriteToLog("Last run resulted in an error, so this run will be sure to connect");
                    myRegistry.SetKey("PreviousError", String.Empty);
                    doNow = true;
                }

                // The folder must exist before DownloadFiles saves Photoset.xml into it and scans
                // it for extra files.
                if (!Directory.Exists(NowPlayingFolder))
                {
                    SetText(txtStatus, "Creating the Now Playing folder");
                    WriteToLog("Creating the Now Playing folder");
                    Directory.CreateDirectory(NowPlayingFolder);
                }

                // Built once per run and passed to every service call.
                string encryptedKey = GetEncryptedKey();

                // Connect to the Pelsatec server
                using (Service_4_00 pelsatecService = new Service_4_00())
				{
					string serverURL = myRegistry.GetKey("SiteName");
					if (!serverURL.ToLower().StartsWith("http://"))
					{
						serverURL = "http://" + serverURL;
					}
					if (!serverURL.EndsWith("/"))
					{
						serverURL += "/";
					}
                    pelsatecService.Url = serverURL + "Service_4_00.asmx";

                    // Short-circuit evaluation skips DownloadedRecently on a forced run, so its
                    // "less than 6 hours" message only appears on normal runs.
                    if (doNow || !DownloadedRecently())
                    {
                        // Get the manifest (including software update info)
                        WriteToLog("Getting Manifest from server " + serverURL);
                        SetText(txtStatus, "Getting Manifest from server " + serverURL);
                        // GetManifest returns null on failure instead of throwing; DownloadFiles
                        // and UploadFiles then return at once and LastUpdate is not written, so
                        // the next run tries again.
                        var manifest = GetManifest(pelsatecService, encryptedKey);

                        // Use that information to
                        // ... check for software updates
                        // ... remove any extra photos from the folder
                        // ... download anything that's missing from the folder
                        DownloadFiles(manifest, pelsatecService, encryptedKey, NowPlayingFolder, doNow);

                        UploadFiles(manifest, pelsatecService, encryptedKey, NowPlayingFolder);

                        // 600 polls of 100 ms make about one minute, and the budget resets
                        // whenever the pending count drops, so the wait ends only after a full
                        // minute without a completion; e.g. five downloads finishing every 30
                        // seconds are all awaited.
                        int waitForDownloads = 600;
                        // Captured after UploadFiles, so downloads can complete while uploading
                        // and are then not waited for.
                        int pendingCount = downloadsRequested.Count; // in case one download fails and never returns
                        while (waitForDownloads > 0 && pendingCount > 0)
                        {
                            if (downloadsRequested.Count <= 0) break;
                            if (downloadsRequested.Count < pendingCount)
                            {
                                // This loop is to time out the operation after 1 minute in case things just never complete
                                // for one reason or another.
                                waitForDownloads = 600;
                                pendingCount = downloadsRequested.Count;
                            }
                            Thread.Sleep(100);
                            waitForDownloads--;
                        }
                        // Runs after the wait so photos staged by the completion handler are
                        // included.
                        SyncPhotoFrame();

                        // LastUpdate is written only when a manifest arrived, even if some photos
                        // failed; DownloadedRecently reads it on the next run.
                        if (manifest != null)
                        {
                            myRegistry.SetKey("LastUpdate", System.DateTime.Now.ToString());
                        }
                    }
                }

				WriteToLog("Exchanger DONE");
				WriteToLog("-------------------------------");
                SetText(txtStatus, "Pelsatec Sync is finished.");
            }
            catch (Exception ex)
			{
                // The name-resolution case does not set PreviousError, so it does not force the
                // next run; every other error does.
                SetText(txtStatus, "Sync terminated. " + ex.Message);
				if (ex.Message.StartsWith("The remote name could not be resolved"))
				{
					WriteToLog("Not able to connect to ");
				}
				else
				{
					WriteToLog("ERROR: " + ex.Message + "\n" + ex.StackTrace);
					myRegistry.SetKey("PreviousError", ex.Message);
				}
			}
        }

        private void SetText(TextBox txtStatus, string statusMessage)
        {
            // Returns silently when no status box or form was given.
            if (txtStatus == null || mainForm == null) return;

            // Off the UI thread the call goes through mainForm.Invoke, which runs SetText again on
            // the UI thread and waits for it to finish.
            if (txtStatus.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetText);
                mainForm.Invoke(d, new object[] { txtStatus, statusMessage });
            }
            else
            {
                txtStatus.Text = statusMessage;
                txtStatus.Refresh();
            }
        }

        /// <summary>
        /// Tidies the staging folders and, when frame support is on and the frame folder exists,
        /// copies staged photos to the frame and empties the staging folder.
        /// </summary>
        private void SyncPhotoFrame()
        {
            // Two staging folder names are handled; empty ones are removed first, so an empty
            // spaced folder does not block renaming the unspaced one into its place.
            string pfsFolder = NowPlayingFolder + @"\..\PhotoFrameStaging";
            string ppfFolder = NowPlayingFolder + @"\..\Photo Frame Staging";
            if (Directory.Exists(ppfFolder) && Directory.GetFiles(ppfFolder).Length == 0)
            {
                Directory.Delete(ppfFolder);
            }
            if (Directory.Exists(pfsFolder) && Directory.GetFiles(pfsFolder).Length == 0)
            {
                Directory.Delete(pfsFolder);
            }
            if (Directory.Exists(pfsFolder)
                && !Directory.Exists(ppfFolder))
            {
                Directory.Move(pfsFolder, ppfFolder);
            }

            // With frame support off, staged photos are discarded together with the folder.
            if (!PhotoFrame_Support)
            {
                if (Directory.Exists(ppfFolder))
                {
                    Directory.Delete(ppfFolder, true);
                }
            }
            else
            {
                // An empty or missing location means the frame is not reachable; staged files stay
                // for a later run.
                if (PhotoFrame_Location == String.Empty) return;
                if (!Directory.Exists(PhotoFrame_Location)) return;

                WriteToLog("Digital picture frame appears to be connected, copying files to it.");
                SetText(txtStatus, "Digital picture frame appears to be connected, copying files to it.");

                // remove extra photos on digital photo frame; with nothing staged the folder is missing.
                Directory.CreateDirectory(ppfFolder);
                // Pruning runs before copying and counts staged plus frame files together, so it
                // can delete staged photos before they are ever copied.
                RemoveExtraPhotoFrameFiles(ppfFolder);


                string[] photoFrameStagingFiles = Directory.GetFiles(ppfFolder);
                foreach (string photo in photoFrameStagingFiles)
                {
                    string filename = Path.GetFileName(photo);

                    try
                    {
                        // The length test here is because if the file is not empty, it is probably an image
                        // and not a text file placeholder with the name of where the file was locally.
                        FileInfo fi = new FileInfo(photo);
                        if (fi.Length > 0)
                        {
                            WriteToLog("Copying " + filename + " to photo frame");
                            SetText(txtStatus, "Copying " + filename + " to photo frame");
                            // A file already on the frame is not overwritten; copy errors are
                            // ignored and the staged file is still deleted below.
                            if (!File.Exists(PhotoFrame_Location + @"\" + filename))
                            {
                                File.Copy(photo, PhotoFrame_Location + @"\" + filename, true);
                            }
                        }
                    }
                    catch
                    {
                    }
                    
                    // delete the staged file whether or not it was copied.
                    try
                    {
                        File.Delete(photo);
                    }
                    catch
                    {
                    }
                }
                SetText(txtStatus, "Digital picture frame updated.");
                WriteToLog("Digital picture frame updated.");
            }
        }

        /// <summary>
        /// Deletes whole days of photos, oldest creation date first, from the staging folder and
        /// the frame folder until their combined count is at most PhotoFrame_KeepCount. Example
        /// with a keep count of 3: two staged files from today plus frame files from Monday,
        /// Tuesday and Tuesday make 5. The first pass deletes the Monday file (4); the second finds
        /// Tuesday oldest, deletes one Tuesday file from the end of the list (3) and stops.
        /// </summary>
        private void RemoveExtraPhotoFrameFiles(string stagingDir)
        {

            WriteToLog("Checking to see if we need to delete older photos on digital picture frame.");

            // this function considers the case where photofra_keepcount was changed to 1 and then back to 7.
            // should still have 7 photos after all is said and done.
            var localRepositoryFiles = new List<string>();
            localRepositoryFiles.AddRange(Directory.GetFiles(stagingDir));
            localRepositoryFiles.AddRange(Directory.GetFiles(PhotoFrame_Location));

            // Each pass deletes at least one file, because the oldest date always comes from a
            // file in the list, so the loop ends.
            while (localRepositoryFiles.Count > PhotoFrame_KeepCount)
            {

                SetText(txtStatus, "Deleting older photos on digital picture frame.");
                WriteToLog("Deleting older photos on digital picture frame.");

                // for now this is at the DATE level, so if someone copied 5 photos today, keep 4 would keep only the date
                // prior to that day.
                DateTime oldest = DateTime.MaxValue;
                foreach (string photo in localRepositoryFiles)
                {
                    DateTime photoDateTime = File.GetCreationTime(photo);
                    DateTime photoDate = photoDateTime.Date;
                    if (photoDate < oldest)
                    {
                        oldest = photoDate;
                    }

                }
                // Walks backwards so RemoveAt does not shift unvisited entries, and stops as soon
                // as the limit is met, so the oldest day may be removed only in part.
                for (var i = localRepositoryFiles.Count - 1; i >= 0 && localRepositoryFiles.Count > PhotoFrame_KeepCount; i--)
                {
                    var photo = localRepositoryFiles[i];
                    DateTime photoDateTime = File.GetCreationTime(photo);
                    DateTime photoDate = photoDateTime.Date;

                    if (photoDate == oldest)
                    {
                        File.Delete(photo);
                        localRepositoryFiles.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// The manifest is saved before pruning, and pruning keeps Photoset.xml; missing photos are
        /// only requested here, and DoWork does the waiting.
        /// </summary>
        private void DownloadFiles(SvcMsg_Manifest_4 manifest, Service_4_00 pelsatecService, string encryptedKey, string NowPlayingFolder, bool IgnoreRecency)
		{
            // IgnoreRecency is DoWork's doNow, so on a normal run this repeats the test DoWork
            // already passed.
            if (!IgnoreRecency)
            {
                if (DownloadedRecently()) return;
            }

            if (manifest == null) return;

            SaveManifestLocally(manifest, NowPlayingFolder);
            RemoveExtraFiles(manifest, NowPlayingFolder);
            DownloadMissingFiles(pelsatecService, encryptedKey, manifest, NowPlayingFolder);
            if (manifest.NewInstallerAvailable)
            {
                SetText(txtStatus, "Receiving a Pelsatec software update");
                WriteToLog("Receiving a Pelsatec software update");
                DownloadUpgradeInstaller(pelsatecService, encryptedKey);
            }
        }

        /// <summary>
        /// Replaces Pelsatec.exe in the InstallDir folder with the installer bytes from the server
        /// and sets RunInstaller to true; it does not start the installer.
        /// </summary>
        private void DownloadUpgradeInstaller(Service_4_00 pelsatecService, string encryptedKey)
        {
			string newInstallerPath = myRegistry.GetKey("InstallDir") + @"\Pelsatec.exe";
			if (System.IO.File.Exists(newInstallerPath))
            {
				System.IO.File.Delete(newInstallerPath);
			}
			SvcMsg_Installer installer = pelsatecService.ServeInstaller(encryptedKey);
            FileStream fileStream = System.IO.File.Create(newInstallerPath);
            fileStream.Write(installer.Exe, 0, installer.Exe.Length);
            fileStream.Close();
            WriteToLog("Setting upgrade installer indication in registry");
			myRegistry.SetKey("RunInstaller", true);
            WriteToLog("Downloaded new installer");
        }

		/// <summary>
		/// A failed call returns null and records PreviousError instead of aborting DoWork, so the
		/// next run connects regardless of LastUpdate.
		/// </summary>
		private SvcMsg_Manifest_4 GetManifest(Service_4_00 pelsatecService, string encryptedKey)
		{
			try
			{
				SvcMsg_Manifest_4 manifest = pelsatecService.GetManifest(encryptedKey);
				WriteToLog("Established connection to " + pelsatecService.Url);
				return manifest;
			}
			catch (Exception ex)
			{
				WriteToLog("ERROR: " + ex.Message + "\n" + ex.StackTrace);
				myRegistry.SetKey("PreviousError", ex.Message);
				return null;
			}
        }

		/// <summary>
		/// Starts one asynchronous ServePhoto request per manifest photo whose file is missing; the
		/// Photo record travels as userState. Each name is added to downloadsRequested before its
		/// request starts, so the handler can never try to remove a name that is not yet there.
		/// </summary>
		private void DownloadMissingFiles(Service_4_00 pelsatecService, String encryptedKey, SvcMsg_Manifest_4 manifest, string NowPlayingFolder)
		{
            // A fresh list per call; the handler and DoWork's wait loop read the field, so both
            // see this list.
            downloadsRequested = new List<string>();
            // DoWork creates a new service object each run, so the handler is attached once per
            // object.
            pelsatecService.ServePhotoCompleted += new ServePhotoCompletedEventHandler(pelsatecService_ServePhotoCompleted);
            foreach (PelsatecWeb4.Photo thePhoto in manifest.PhotosIHave)
			{
                if (!File.Exists(NowPlayingFolder + "\\" + thePhoto.Filename))
                {
                    lock (downloadsRequested)
                        downloadsRequested.Add(thePhoto.Filename);
					
					SetText(txtStatus, "Requesting " + thePhoto.Filename);
					WriteToLog("Requesting " + thePhoto.Filename);
                    pelsatecService.ServePhotoAsync(encryptedKey, thePhoto.Filename, thePhoto);
                    Thread.Sleep(0);
                }
			}
        }

        /// <summary>
        /// Writes a received photo into the Now Playing folder, stages a copy for the frame, and
        /// then removes its name from downloadsRequested. Cancelled results are ignored and
        /// failures are only reported; in both cases the name stays pending and DoWork's wait loop
        /// has to time out.
        /// </summary>
        void pelsatecService_ServePhotoCompleted(object sender, ServePhotoCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                try
                {
                    PelsatecWeb4.Photo photoRecord = (PelsatecWeb4.Photo)e.UserState;

                    // if the first directory element doesn't exist, we need to create it.

                    string subdir = photoRecord.Filename.Split("\\".ToCharArray())[0];
                    // Only the first path segment is created, e.g. "2020\beach.jpg" gets folder
                    // 2020.
                    if (!Directory.Exists(NowPlayingFolder + "\\" + subdir))
                    {
                        Directory.CreateDirectory(NowPlayingFolder + "\\" + subdir);
                    }

                    // A file that appeared in the meantime is left alone; e.Result throws if the
                    // request failed, which sends control to the catch.
                    if (!File.Exists(NowPlayingFolder + "\\" + photoRecord.Filename))
                    {
                        // A failed download throws here, before an empty file is left in its place.
                        byte[] photo = e.Result.Photo;
                        using (FileStream fileStream = File.Create(NowPlayingFolder + "\\" + photoRecord.Filename))
                        {

                            fileStream.Write(photo, 0, photo.Length);
                            fileStream.Close();
                        }
                        SetText(txtStatus, "... received " + photoRecord.Filename);
                        WriteToLog("Downloaded " + photoRecord.Filename);
                    }

                    if (PhotoFrame_Support)
                    {
                        string pfsFolder = NowPlayingFolder + @"\..\PhotoFrameStaging";
                        string ppfFolder = NowPlayingFolder + @"\..\Photo Frame Staging";
                        // Same rename as in SyncPhotoFrame, because downloads can arrive before
                        // that method runs.
                        if (Directory.Exists(pfsFolder) && !Directory.Exists(ppfFolder))
                        {
                            Directory.Move(pfsFolder, ppfFolder);
                        }
                        if (!Directory.Exists(ppfFolder))
                        {
                            Directory.CreateDirectory(ppfFolder);
                        }

                        // copy the received photo into the staging folder under a flattened name
                        if (!File.Exists(ppfFolder + "\\" + photoRecord.Filename.Replace("\\", "_")))
                        {
                            // Backslashes become underscores, e.g. "2020\beach.jpg" is staged as
                            // "2020_beach.jpg", so the staging folder stays flat; an existing
                            // staged copy is kept.
                            File.Copy(NowPlayingFolder + "\\" + photoRecord.Filename, ppfFolder + "\\" + photoRecord.Filename.Replace("\\", "_"));
                        }
                    }

                    // Removal comes last, so a failure at any earlier step keeps the name pending.
                    if (downloadsRequested != null)
                    {
                        lock (downloadsRequested)
                        {
                            if (downloadsRequested.Contains(photoRecord.Filename))
                            {
                                downloadsRequested.Remove(photoRecord.Filename);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    SetText(txtStatus, "... unable to receive photo");
                    WriteToLog("Unable to download photo");
                }
            }
        }

        /// <summary>
        /// Deletes every file under the folder, at any depth, whose relative path is not a manifest
        /// filename, comparing without case and with forward slashes turned into backslashes; e.g.
        /// with folder C:\NP, C:\NP\2020\Beach.JPG is compared as "2020\beach.jpg".
        /// PelsatecWallpaper.bmp and Photoset.xml are never deleted.
        /// </summary>
        private void RemoveExtraFiles(SvcMsg_Manifest_4 manifest, string NowPlayingFolder)
		{
			foreach (string localFilePath in Directory.GetFiles(NowPlayingFolder, "*.*", SearchOption.AllDirectories))
			{
				if ((!localFilePath.EndsWith("PelsatecWallpaper.bmp")) && (!localFilePath.EndsWith("Photoset.xml")))
				{
					bool found = false;
					// The +1 skips the separator after NowPlayingFolder, so the folder path must
					// not end with one.
					string relativePath = localFilePath.Substring(NowPlayingFolder.Length + 1).Replace('/', '\\').ToLower();
					foreach (PelsatecWeb4.Photo thePhoto in manifest.PhotosIHave)
					{
						if (thePhoto.Filename.ToLower() == relativePath)
						{
							found = true;
							break;
						}
					}
					if (!found)
					{
						try
						{
							SetText(txtStatus, "Deleting " + localFilePath);
							File.Delete(localFilePath);
							WriteToLog("Deleted " + localFilePath);
						}
						catch (Exception ex)
						{
							SetText(txtStatus, "... unable to delete");
							WriteToLog("Unable to delete " + localFilePath + ": " + ex.Message);
							// A failed delete flags PreviousError so the next run connects again,
							// and the loop carries on with the next file.
							myRegistry.SetKey("PreviousError", "Unable to delete " + localFilePath + ": " + ex.Message);
						}
					}
				}
			}

			// Only direct subfolders are checked, and only for files directly inside them.
			foreach (string localDirPath in Directory.GetDirectories(NowPlayingFolder))
			{
				if (Directory.GetFiles(localDirPath).Length == 0)
				{
					Directory.Delete(localDirPath);
				}
			}
		}

		/// <summary>
		/// The manifest is uploaded in XML, we save it locally. We want to store only non-sensitive
		/// information.  In other words, just filenames etc, but not the server ID and such.
		/// </summary>
		/// <param name="manifest">Manifest from server</param>
		private void SaveManifestLocally(SvcMsg_Manifest_4 manifest, string NowPlayingFolder)
		{
			try
			{
				// Only By, Caption, Filename and From are copied; ClientPath and ImageHash stay
				// null, and XmlSerializer leaves null members out of the file.
				Photo[] photos = new Photo[manifest.PhotosIHave.Length];
				for (int j = 0; j < photos.Length; j++)
				{
					photos[j] = new Photo();
					photos[j].By = manifest.PhotosIHave[j].By;
					photos[j].Caption = manifest.PhotosIHave[j].Caption;
					photos[j].Filename = manifest.PhotosIHave[j].Filename;
					photos[j].From = manifest.PhotosIHave[j].From;
				}

				using (FileStream fs = new FileStream(NowPlayingFolder + @"\Photoset.xml", FileMode.Create))
				{
					XmlSerializer xmlSerializer = new XmlSerializer(typeof(Photo[]));
					xmlSerializer.Serialize(fs, photos);
					fs.Close();
				}

				// XmlSerializer names the root node <ArrayOfPhoto>; it goes away when we save, and <Photoset> takes its place.
				// so...
				string[] lines = File.ReadAllLines(NowPlayingFolder + @"\Photoset.xml");
				// The rewrite expects the XML declaration on the first line, the root start tag
				// alone on the second and the root end tag on the last; the first is dropped and
				// the other two are replaced.
				using (TextWriter tw = new StreamWriter(NowPlayingFolder + @"\Photoset.xml"))
				{
					for (int i = 0; i < lines.Length; i++)
					{
						if ((i == 0)) { }
						else if (i == 1) { tw.WriteLine("<Photoset>"); }
						else if (i == lines.Length-1) { tw.WriteLine("</Photoset>"); }
						else { tw.WriteLine(lines[i]); }
					}
					tw.Close();
				}

				WriteToLog("Updated manifest");
			}
			catch (Exception ex)
			{
				// Any failure, including a manifest without PhotosIHave, is logged and flags
				// PreviousError, and the exchange carries on.
				WriteToLog("Unable to update manifest:" + ex.Message);
				myRegistry.SetKey("PreviousError", "Unable to update manifest:" + ex.Message);
			}
		}

        /// <summary>
        /// True when LastUpdate holds a time less than six hours ago. A missing or unparsable value
        /// leaves DateTime.MinValue and gives false. E.g. LastUpdate 10:00 checked at 14:00 gives
        /// 16:00 &gt; 14:00, true; checked at 16:30 it gives false.
        /// </summary>
        private bool DownloadedRecently()
        {
            bool downloadedRecently = false;
            DateTime lastDownload = DateTime.MinValue;
            string downloaded = myRegistry.GetKey("LastUpdate");
            if (downloaded != null)
            {
                if (downloaded != String.Empty)
                {
                    // Parses with the current culture, the same culture DoWork uses when it writes
                    // DateTime.Now.ToString().
                    DateTime.TryParse(downloaded, out lastDownload);
                }
            }
            if (lastDownload.AddHours(6) > DateTime.Now)
            {
                SetText(txtStatus, "Last download was less than 6 hours ago.  Will try later");
                WriteToLog("Last download success less than 6 hours ago");
                downloadedRecently = true;
            }
            return downloadedRecently;
        }

        /// <summary>
        /// Uploads pictures from the PhotoFolder tree that the server's History does not account
        /// for. Each local picture uses up at most one History entry, tried in this order: same
        /// hash and path; same hash only, where the server record takes the new path; then, when
        /// History holds 47-character hashes, the old hash, which the server replaces. Pictures
        /// with no match are sent whole.
        /// </summary>
        private void UploadFiles(SvcMsg_Manifest_4 manifest, Service_4_00 pelsatecService, String encryptedKey, string NowPlayingFolder)
        {
            if (manifest == null) return;

            var extensions = new List<string>(new string[] { ".bmp", ".gif", ".png", ".jpg", ".jpeg" });

            var onServer = new List<PelsatecWeb4.Photo>();
            onServer.AddRange(manifest.History);
            bool usesOldHashes = UsesOldHashes(onServer);
            string lastFile = myRegistry.GetKey(@"Last File Considered for Upload");
            // The clearable flag is raised only on a pass that starts from the first file; a
            // resumed pass skips files and so leaves their History entries unmatched.
            if (lastFile == String.Empty)
            {
                if (usesOldHashes)
                {
                    myRegistry.SetKey(@"Old Hashes Clearable", "yes");
                }
            }

            WriteToLog("Uploading");

            string sourceFolder = myRegistry.GetKey("PhotoFolder");
            // Without a usable source folder nothing is uploaded and the resume bookmark is left
            // as it is.
            if (sourceFolder == String.Empty) return;
            if (!Directory.Exists(sourceFolder)) return;

            foreach (string filePath in Directory.GetFiles(sourceFolder, "*.*", SearchOption.AllDirectories))
            {
                Thread.Sleep(0);
                // When resuming, files are skipped up to the bookmarked path, and that file is
                // processed again. If the path is no longer found, every file is skipped and the
                // bookmark is cleared at the end.
                if (lastFile != String.Empty)
                {
                    if (lastFile == filePath)
                    {
                        lastFile = string.Empty;
                    }
                    // ELSE SKIP FILES UNTIL WE REACH THE ONE WE LEFT OFF AT.
                    else
                    {
                        continue;
                    }
                }

                // AT THIS POINT, WE GOTTA UPDATE THE EASY REGISTRY WITH THIS FILE.  IF WE ABORT AFTER A RESTART, WE WILL
                // PICK UP EXACTLY WHERE WE LEFT OFF.

                myRegistry.SetKey(@"Last File Considered for Upload", filePath);

                SetText(txtStatus, "Considering " + filePath + " for upload to your Pelsatec account");
                WriteToLog("Considering " + filePath + " for upload to your Pelsatec account");
                string extLower = Path.GetExtension(filePath).ToLower();
                // Only the listed extensions are hashed; other files just move the bookmark on.
                if (extensions.Contains(extLower))
                {
                    string hash = GetNewHash(filePath);
                    if (hash == String.Empty)
                    {
                        WriteToLog(filePath + " is not a readable picture");
                        continue;
                    }
                    int index;
                    // Filename on the server record is compared with the full local path, the same
                    // value sent as clientPath on upload.
                    if ((index = FirstIndex(onServer, hash, filePath)) >= 0)
                    {
                        onServer.RemoveAt(index);
                    }
                    else if ((index = FirstIndex(onServer, hash)) >= 0)
                    {
                        // Same picture under another path: the server record gets this path,
                        // whether or not the call reports success.
                        if (pelsatecService.UpdatePhoto(encryptedKey, filePath, hash, String.Empty, String.Empty))
                        {
                            SetText(txtStatus, "... updated " + filePath);
                            WriteToLog(filePath + " updated");
                        }
                        onServer.RemoveAt(index);
                    }
                    else
                    {
                        if (usesOldHashes)
                        {
                            var oldhash = GetOldHash(filePath);
                            if ((index = FirstIndex(onServer, oldhash)) >= 0)
                            {
                                if (pelsatecService.UpdatePhotoHash(encryptedKey, filePath, oldhash, hash))
                                {
                                    SetText(txtStatus, "... updated " + filePath);
                                    WriteToLog(filePath + " updated");
                                }
                                onServer.RemoveAt(index);
                                continue;
                            }
                        }
                        // No hash matched, so the whole file is sent with the new hash.
                        pelsatecService.ReceivePhotoOneWay(encryptedKey, System.IO.File.ReadAllBytes(filePath), filePath, hash, String.Empty, String.Empty);
                        SetText(txtStatus, "... uploaded " + filePath);
                        WriteToLog(filePath + " uploaded");
                        Thread.Sleep(0);
                    }
                }
            }

            // The pass finished, so the next one starts from the first file.
            myRegistry.SetKey(@"Last File Considered for Upload", string.Empty);
            if (myRegistry.GetKey("Old Hashes Clearable") == "yes")
            {
                if (UsesOldHashes(onServer))
                {
                    foreach (var item in onServer)
                    {
                        // Only entries still unmatched after the pass, and only those with an
                        // old-style hash, get an empty new hash sent for them.
                        if (item.ImageHash.Length != 47) continue;
                        if (pelsatecService.UpdatePhotoHash(encryptedKey, item.ClientPath, item.ImageHash, String.Empty))
                        {
                            SetText(txtStatus, "... cleared old hash for " + item.ClientPath);
                            WriteToLog(item.ClientPath + " cleared old hash");
                        }
                    }
                }
                // The flag is removed even when no old hashes were left.
                myRegistry.Delete("Old Hashes Clearable");
            }

        }

        /// <summary>
        /// Samples one pixel every 32 pixels both ways, keeps one byte of each, and hashes the
        /// samples with EasyEncryption.HashBytes, removing "-" characters. A 100 by 65 image gives
        /// 1 + 99/32 = 4 rows (y 0, 32, 64, 96) by 1 + 64/32 = 3 columns (x 0, 32, 64), so 12
        /// bytes. Anything Image.FromStream cannot read gives an empty string.
        /// </summary>
        private string GetNewHash(string filePath)
        {
            string hashStr = string.Empty;
            try
            {
                using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    using (var myImage = System.Drawing.Image.FromStream(fs))
                    {
                        using (var myBitmap = new Bitmap(myImage))
                        {
                            // The pixels are read from myBitmap, a copy of myImage, so fs is no
                            // longer needed.
                            fs.Close();
                            var sample = new byte[(1 + (myBitmap.Height - 1) / 32) * (1 + (myBitmap.Width - 1) / 32)];
                            int index = 0;
                            for (int y = 0; y < myBitmap.Height; y += 32)
                            {
                                for (int x = 0; x < myBitmap.Width; x += 32)
                                {
                                    if (index < sample.Length)
                                    {
                                        sample[index++] = (byte)(myBitmap.GetPixel(x, y).ToArgb() % 0xFF);
                                    }
                                }
                                Thread.Sleep(0);
                            }
                            hashStr = EasyEncryption.HashBytes(sample).Replace("-", "");
                        }
                    }
                }
            }
            catch 
            {
            }
            return hashStr;
        }

        /// <summary>
        /// Like GetNewHash, but it samples every pixel and keeps HashBytes' output unchanged;
        /// UploadFiles matches it against old-style History hashes.
        /// </summary>
        private string GetOldHash(string filePath)
        {
            string hashStr = string.Empty;
            try
            {
                using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    using (var myImage = System.Drawing.Image.FromStream(fs))
                    {
                        using (var myBitmap = new Bitmap(myImage))
                        {
                            fs.Close();
                            var sample = new byte[(myBitmap.Height) * (myBitmap.Width)];
                            int index = 0;
                            for (int y = 0; y < myBitmap.Height; y++)
                            {
                                for (int x = 0; x < myBitmap.Width; x++)
                                {
                                    sample[index++] = (byte)(myBitmap.GetPixel(x, y).ToArgb() % 0xFF);
                                }
                                Thread.Sleep(0);
                            }
                            hashStr = EasyEncryption.HashBytes(sample);
                        }
                    }
                }
            }
            catch
            {
            }
            return hashStr;
        }

        /// <summary>
        /// Linear search for the first entry with this hash; -1 when none.
        /// </summary>
        private int FirstIndex(List<PelsatecWeb4.Photo> onServer, string imageHash)
        {
            for (int i = 0; i < onServer.Count; i++)
            {
                if (onServer[i].ImageHash == imageHash)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Both the hash and the filename must match; -1 when no entry does.
        /// </summary>
        private int FirstIndex(List<PelsatecWeb4.Photo> onServer, string imageHash, string filePath)
        {
            for (int i = 0; i < onServer.Count; i++)
            {
                if (onServer[i].ImageHash == imageHash && onServer[i].Filename == filePath)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Any one History entry with a 47-character hash makes the whole list count as old-style.
        /// </summary>
        private bool UsesOldHashes(List<PelsatecWeb4.Photo> onServer)
        {
            for (int i = 0; i < onServer.Count; i++)
            {
                if (onServer[i].ImageHash.Length == 47)
                {
                    return true;
                }
            }
            return false;
        }

		/// <summary>
		/// Does nothing unless logging is on; separator lines follow the prefix directly and other
		/// entries are indented two spaces, and errors from Log are swallowed so logging cannot
		/// stop a sync.
		/// </summary>
		private void WriteToLog(string logEntry)
        {
            try
            {
                if (!doLogging) return;
                string prefix = @"Exchange: ";
                prefix += ((logEntry.StartsWith("-----")) ? "" : "  ");
                Log.WriteLine(prefix + logEntry);
            }
            catch
            {
                // in case an exception was thrown while in the writetolog function.
            }
        }

        /// <summary>
        /// Builds the key sent with every call from a fixed slogan, the lowercased account name,
        /// today's date, this machine's ID and the software version, so its value can change from
        /// one day to the next.
        /// </summary>
        private string GetEncryptedKey()
        {
            // Create hash-table key. Values do not have to be strings
            ConversationKey key = new ConversationKey();
            key.Values["Slogan"] = "Pelsatec ROCKS!";
            key.Values["Account"] = myRegistry.GetKey("AccountName").ToLower();
            key.Values["Date"] = DateTime.Today.ToShortDateString();
            key.Values["Machine"] = new Fingerprint().MachineID();
            key.Values["Versions"] = SOFTWARE_VERSION;

            string encryptedKey = key.EncryptedKey;
            return encryptedKey;
        }

        /// <summary>
        /// Matches SetText's signature so SetText can pass itself to Invoke.
        /// </summary>
        private delegate void SetTextCallback(TextBox control, string message);
	}
}
