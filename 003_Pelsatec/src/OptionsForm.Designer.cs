namespace Pelsatec
{
    partial class OptionsForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblSiteName = new System.Windows.Forms.Label();
            this.txtSiteName = new System.Windows.Forms.TextBox();
            this.lblAccountName = new System.Windows.Forms.Label();
            this.txtAccountName = new System.Windows.Forms.TextBox();
            this.lblPhotoFolder = new System.Windows.Forms.Label();
            this.txtPhotoFolder = new System.Windows.Forms.TextBox();
            this.lblNowPlaying = new System.Windows.Forms.Label();
            this.txtNowPlaying = new System.Windows.Forms.TextBox();
            this.lblInstallDir = new System.Windows.Forms.Label();
            this.txtInstallDir = new System.Windows.Forms.TextBox();
            this.lblPhotoFrameLocation = new System.Windows.Forms.Label();
            this.txtPhotoFrameLocation = new System.Windows.Forms.TextBox();
            this.lblPhotoFrameKeepCount = new System.Windows.Forms.Label();
            this.txtPhotoFrameKeepCount = new System.Windows.Forms.TextBox();
            this.chkPhotoFrameSupport = new System.Windows.Forms.CheckBox();
            this.chkPhotoFrameLimitCount = new System.Windows.Forms.CheckBox();
            this.chkDoLogging = new System.Windows.Forms.CheckBox();
            this.txtStatus = new System.Windows.Forms.TextBox();
            this.btnSyncNow = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblSiteName
            // 
            this.lblSiteName.Location = new System.Drawing.Point(12, 15);
            this.lblSiteName.Name = "lblSiteName";
            this.lblSiteName.Size = new System.Drawing.Size(130, 20);
            this.lblSiteName.Text = "Pelsatec site:";
            // 
            // txtSiteName
            // 
            this.txtSiteName.Location = new System.Drawing.Point(148, 12);
            this.txtSiteName.Name = "txtSiteName";
            this.txtSiteName.Size = new System.Drawing.Size(300, 20);
            // 
            // lblAccountName
            // 
            this.lblAccountName.Location = new System.Drawing.Point(12, 43);
            this.lblAccountName.Name = "lblAccountName";
            this.lblAccountName.Size = new System.Drawing.Size(130, 20);
            this.lblAccountName.Text = "Account (e-mail):";
            // 
            // txtAccountName
            // 
            this.txtAccountName.Location = new System.Drawing.Point(148, 40);
            this.txtAccountName.Name = "txtAccountName";
            this.txtAccountName.Size = new System.Drawing.Size(300, 20);
            // 
            // lblPhotoFolder
            // 
            this.lblPhotoFolder.Location = new System.Drawing.Point(12, 71);
            this.lblPhotoFolder.Name = "lblPhotoFolder";
            this.lblPhotoFolder.Size = new System.Drawing.Size(130, 20);
            this.lblPhotoFolder.Text = "Photos to share:";
            // 
            // txtPhotoFolder
            // 
            this.txtPhotoFolder.Location = new System.Drawing.Point(148, 68);
            this.txtPhotoFolder.Name = "txtPhotoFolder";
            this.txtPhotoFolder.Size = new System.Drawing.Size(300, 20);
            // 
            // lblNowPlaying
            // 
            this.lblNowPlaying.Location = new System.Drawing.Point(12, 99);
            this.lblNowPlaying.Name = "lblNowPlaying";
            this.lblNowPlaying.Size = new System.Drawing.Size(130, 20);
            this.lblNowPlaying.Text = "Now Playing folder:";
            // 
            // txtNowPlaying
            // 
            this.txtNowPlaying.Location = new System.Drawing.Point(148, 96);
            this.txtNowPlaying.Name = "txtNowPlaying";
            this.txtNowPlaying.Size = new System.Drawing.Size(300, 20);
            // 
            // lblInstallDir
            // 
            this.lblInstallDir.Location = new System.Drawing.Point(12, 127);
            this.lblInstallDir.Name = "lblInstallDir";
            this.lblInstallDir.Size = new System.Drawing.Size(130, 20);
            this.lblInstallDir.Text = "Install folder:";
            // 
            // txtInstallDir
            // 
            this.txtInstallDir.Location = new System.Drawing.Point(148, 124);
            this.txtInstallDir.Name = "txtInstallDir";
            this.txtInstallDir.Size = new System.Drawing.Size(300, 20);
            // 
            // lblPhotoFrameLocation
            // 
            this.lblPhotoFrameLocation.Location = new System.Drawing.Point(12, 155);
            this.lblPhotoFrameLocation.Name = "lblPhotoFrameLocation";
            this.lblPhotoFrameLocation.Size = new System.Drawing.Size(130, 20);
            this.lblPhotoFrameLocation.Text = "Photo frame folder:";
            // 
            // txtPhotoFrameLocation
            // 
            this.txtPhotoFrameLocation.Location = new System.Drawing.Point(148, 152);
            this.txtPhotoFrameLocation.Name = "txtPhotoFrameLocation";
            this.txtPhotoFrameLocation.Size = new System.Drawing.Size(300, 20);
            // 
            // lblPhotoFrameKeepCount
            // 
            this.lblPhotoFrameKeepCount.Location = new System.Drawing.Point(12, 183);
            this.lblPhotoFrameKeepCount.Name = "lblPhotoFrameKeepCount";
            this.lblPhotoFrameKeepCount.Size = new System.Drawing.Size(130, 20);
            this.lblPhotoFrameKeepCount.Text = "Photos kept on frame:";
            // 
            // txtPhotoFrameKeepCount
            // 
            this.txtPhotoFrameKeepCount.Location = new System.Drawing.Point(148, 180);
            this.txtPhotoFrameKeepCount.Name = "txtPhotoFrameKeepCount";
            this.txtPhotoFrameKeepCount.Size = new System.Drawing.Size(300, 20);
            // 
            // chkPhotoFrameSupport
            // 
            this.chkPhotoFrameSupport.Location = new System.Drawing.Point(148, 208);
            this.chkPhotoFrameSupport.Name = "chkPhotoFrameSupport";
            this.chkPhotoFrameSupport.Size = new System.Drawing.Size(300, 22);
            this.chkPhotoFrameSupport.Text = "Copy received photos to a digital photo frame";
            // 
            // chkPhotoFrameLimitCount
            // 
            this.chkPhotoFrameLimitCount.Location = new System.Drawing.Point(148, 234);
            this.chkPhotoFrameLimitCount.Name = "chkPhotoFrameLimitCount";
            this.chkPhotoFrameLimitCount.Size = new System.Drawing.Size(300, 22);
            this.chkPhotoFrameLimitCount.Text = "Limit the photos kept on the frame";
            // 
            // chkDoLogging
            // 
            this.chkDoLogging.Location = new System.Drawing.Point(148, 260);
            this.chkDoLogging.Name = "chkDoLogging";
            this.chkDoLogging.Size = new System.Drawing.Size(300, 22);
            this.chkDoLogging.Text = "Write a log";
            // 
            // txtStatus
            // 
            this.txtStatus.Location = new System.Drawing.Point(12, 290);
            this.txtStatus.Multiline = true;
            this.txtStatus.Name = "txtStatus";
            this.txtStatus.ReadOnly = true;
            this.txtStatus.Size = new System.Drawing.Size(436, 60);
            // 
            // btnSyncNow
            // 
            this.btnSyncNow.Location = new System.Drawing.Point(12, 362);
            this.btnSyncNow.Name = "btnSyncNow";
            this.btnSyncNow.Size = new System.Drawing.Size(75, 25);
            this.btnSyncNow.Text = "Sync now";
            this.btnSyncNow.Click += new System.EventHandler(this.btnSyncNow_Click);
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(292, 362);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 25);
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(373, 362);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 25);
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // OptionsForm
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(460, 399);
            this.Controls.Add(this.lblSiteName);
            this.Controls.Add(this.txtSiteName);
            this.Controls.Add(this.lblAccountName);
            this.Controls.Add(this.txtAccountName);
            this.Controls.Add(this.lblPhotoFolder);
            this.Controls.Add(this.txtPhotoFolder);
            this.Controls.Add(this.lblNowPlaying);
            this.Controls.Add(this.txtNowPlaying);
            this.Controls.Add(this.lblInstallDir);
            this.Controls.Add(this.txtInstallDir);
            this.Controls.Add(this.lblPhotoFrameLocation);
            this.Controls.Add(this.txtPhotoFrameLocation);
            this.Controls.Add(this.lblPhotoFrameKeepCount);
            this.Controls.Add(this.txtPhotoFrameKeepCount);
            this.Controls.Add(this.chkPhotoFrameSupport);
            this.Controls.Add(this.chkPhotoFrameLimitCount);
            this.Controls.Add(this.chkDoLogging);
            this.Controls.Add(this.txtStatus);
            this.Controls.Add(this.btnSyncNow);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "OptionsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Pelsatec Options";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label lblSiteName;
        private System.Windows.Forms.TextBox txtSiteName;
        private System.Windows.Forms.Label lblAccountName;
        private System.Windows.Forms.TextBox txtAccountName;
        private System.Windows.Forms.Label lblPhotoFolder;
        private System.Windows.Forms.TextBox txtPhotoFolder;
        private System.Windows.Forms.Label lblNowPlaying;
        private System.Windows.Forms.TextBox txtNowPlaying;
        private System.Windows.Forms.Label lblInstallDir;
        private System.Windows.Forms.TextBox txtInstallDir;
        private System.Windows.Forms.Label lblPhotoFrameLocation;
        private System.Windows.Forms.TextBox txtPhotoFrameLocation;
        private System.Windows.Forms.Label lblPhotoFrameKeepCount;
        private System.Windows.Forms.TextBox txtPhotoFrameKeepCount;
        private System.Windows.Forms.CheckBox chkPhotoFrameSupport;
        private System.Windows.Forms.CheckBox chkPhotoFrameLimitCount;
        private System.Windows.Forms.CheckBox chkDoLogging;
        private System.Windows.Forms.TextBox txtStatus;
        private System.Windows.Forms.Button btnSyncNow;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
    }
}
