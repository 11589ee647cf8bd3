/*
 * Fills the dialog's controls from the per-user registry values when the form is built, and writes
 * them back from the controls on OK and on Sync now. Cancel only closes. Sync now saves first and
 * then runs Exchange.DoWork on a background thread, handing it the status box and this form.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Pelsatec
{
    /// <summary>
    /// The options dialog (/c): the settings that the program reads, kept per user in the registry.
    /// OK saves them, Cancel drops the changes; Sync now saves them and syncs at once.
    /// </summary>
    public partial class OptionsForm : Form
    {
        /// <summary>
        /// LoadSettings and SaveSettings both use this one instance.
        /// </summary>
        private readonly SharedCode.Registry registry = new SharedCode.Registry();

        public OptionsForm()
        {
            InitializeComponent();
            // This must come after InitializeComponent, because it writes into controls that
            // InitializeComponent creates.
            LoadSettings();
        }

        private void LoadSettings()
        {
            txtSiteName.Text = registry.GetKey("SiteName");
            txtAccountName.Text = registry.GetKey("AccountName");
            txtPhotoFolder.Text = registry.GetKey("PhotoFolder");
            txtNowPlaying.Text = registry.GetKey("NowPlaying");
            txtInstallDir.Text = registry.GetKey("InstallDir");
            // A box is checked only when the stored text equals "true" in any letter case. Any
            // other text leaves it unchecked.
            chkPhotoFrameSupport.Checked = registry.GetKey("PhotoFrame_Support").ToLower() == "true";
            chkPhotoFrameLimitCount.Checked = registry.GetKey("PhotoFrame_LimitCount").ToLower() == "true";
            txtPhotoFrameKeepCount.Text = registry.GetKey("PhotoFrame_KeepCount");
            txtPhotoFrameLocation.Text = registry.GetKey("PhotoFrame_Location");
            // Any stored text other than the empty string checks the box.
            chkDoLogging.Checked = registry.GetKey("DoLogging") != string.Empty;
        }

        private void SaveSettings()
        {
            // Text fields are saved trimmed. The keep count is saved as the typed text and is not
            // checked as a number.
            registry.SetKey("SiteName", txtSiteName.Text.Trim());
            registry.SetKey("AccountName", txtAccountName.Text.Trim());
            registry.SetKey("PhotoFolder", txtPhotoFolder.Text.Trim());
            registry.SetKey("NowPlaying", txtNowPlaying.Text.Trim());
            registry.SetKey("InstallDir", txtInstallDir.Text.Trim());
            // LoadSettings reads these flags back by comparing the lowercased stored text with
            // "true".
            registry.SetKey("PhotoFrame_Support", chkPhotoFrameSupport.Checked);
            registry.SetKey("PhotoFrame_LimitCount", chkPhotoFrameLimitCount.Checked);
            registry.SetKey("PhotoFrame_KeepCount", txtPhotoFrameKeepCount.Text.Trim());
            registry.SetKey("PhotoFrame_Location", txtPhotoFrameLocation.Text.Trim());
            // Any value means logging is on, so turning it off removes the value.
            if (chkDoLogging.Checked)
                registry.SetKey("DoLogging", true);
            else
                registry.Delete("DoLogging");
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            SaveSettings();
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnSyncNow_Click(object sender, EventArgs e)
        {
            SaveSettings();
            // The sync runs off the UI thread but still receives txtStatus and this form. As a
            // background thread, it does not keep the process alive once the foreground threads
            // have ended.
            Thread sync = new Thread(delegate () { new Exchange(true, txtStatus, this).DoWork(); });
            sync.IsBackground = true;
            sync.Start();
        }
    }
}
