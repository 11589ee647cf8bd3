/*
 * Creates a borderless black window that either covers one screen or is made a child filling a
 * given preview window. It cycles through the photo set read once from the NowPlaying folder.
 * Init, which both constructors share, builds the controls, wires the input handlers, loads the
 * set and arms the slide timer. OnLoad shows the first photo and starts the timer, and each tick
 * calls ShowNextPhoto. OnResize lays out the picture, caption and info areas in proportion to the
 * client height, and OnPaint draws the by-line view under the caption. Only the full-screen
 * constructor starts the background sync, and only once per process.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Pelsatec.Photos;
using Pelsatec.UI;
using renneTo;

namespace Pelsatec
{
    /// <summary>
    /// The screen of the screen saver (/s, one on every screen) and of its preview (/p): the photos
    /// of Photoset.xml in the NowPlaying folder, one after another over a background, each with its
    /// reflection, caption and by-line. With no photos it shows the default texts. Input ends the
    /// program, except in the preview.
    /// </summary>
    public class ScreenSaverForm : Form
    {
        /// <summary>
        /// This becomes a timer interval of 8 × 1000 = 8000 ms.
        /// </summary>
        private const int SLIDE_SECONDS = 8;
        /// <summary>
        /// This is how many pixels the cursor may move, on either axis, from where it was first
        /// seen before the program ends.
        /// </summary>
        private const int MOUSE_TOLERANCE = 5;
        /// <summary>
        /// This flag is static, so it is shared by the forms of all screens, and only the first
        /// form created starts a sync.
        /// </summary>
        private static bool syncStarted = false;

        private readonly bool preview;
        private readonly System.Windows.Forms.Timer slideTimer = new System.Windows.Forms.Timer();
        private readonly PictureBox pictureBox = new PictureBox();
        private readonly Label captionLabel = new Label();
        private readonly Label infoLabel = new Label();
        /// <summary>
        /// This is not a control. OnPaint positions it and paints it itself.
        /// </summary>
        private readonly PhotoByView<ClientPhoto> byView = new PhotoByView<ClientPhoto>();
        private readonly Random random = new Random();
        private string nowPlayingFolder;
        private IList<ClientPhoto> photos = new List<ClientPhoto>();
        /// <summary>
        /// A value of -1 means no photo is shown, so the first ShowNextPhoto moves to index 0.
        /// </summary>
        private int photoIndex = -1;
        /// <summary>
        /// This stays null until the first mouse move, which only records the starting position.
        /// </summary>
        private Point? mouseStart;

        [DllImport("user32.dll")]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out Rectangle lpRect);

        public ScreenSaverForm(Screen screen)
        {
            Init();
            // Init does not size the form; the screen's bounds are set here, after it.
            Bounds = screen.Bounds;
            TopMost = true;
            Cursor.Hide();
            // The preview constructor never calls this, so a preview does not sync.
            StartSync();
        }

        public ScreenSaverForm(IntPtr previewWindowHandle)
        {
            Init();
            preview = true;
            // Becomes a child window of the preview window, filling its client area.
            SetParent(Handle, previewWindowHandle);
            // This ORs a flag into the window's current value at that index, keeping all its other
            // bits.
            SetWindowLong(Handle, -16, GetWindowLong(Handle, -16) | 0x40000000);
            Rectangle parentRect;
            // The fields of Rectangle are filled in RECT order (left, top, right, bottom). A
            // client rectangle starts at 0,0, so Width and Height come out as right and bottom,
            // which is the client size.
            GetClientRect(previewWindowHandle, out parentRect);
            Size = parentRect.Size;
            Location = new Point(0, 0);
        }

        /// <summary>
        /// This is null while photoIndex is -1, that is, before the first photo or when the set is
        /// empty.
        /// </summary>
        internal ClientPhoto CurrentPhoto { get { return photoIndex < 0 ? null : photos[photoIndex]; } }

        private void Init()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Color.Black;
            DoubleBuffered = true;
            BackgroundImageLayout = ImageLayout.Stretch;

            pictureBox.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBox.BackColor = Color.Transparent;
            captionLabel.BackColor = Color.Transparent;
            captionLabel.ForeColor = Color.White;
            captionLabel.TextAlign = ContentAlignment.MiddleCenter;
            infoLabel.BackColor = Color.Transparent;
            infoLabel.ForeColor = Color.Gainsboro;
            infoLabel.TextAlign = ContentAlignment.TopCenter;
            byView.TextBrush = new SolidBrush(Color.LightGray);
            Controls.Add(captionLabel);
            Controls.Add(infoLabel);
            Controls.Add(pictureBox);
            // Mouse events go to the control under the cursor, so the form and every child need
            // the same handlers.
            foreach (Control control in new Control[] { this, pictureBox, captionLabel, infoLabel })
            {
                control.MouseMove += OnInputMouseMove;
                control.MouseDown += OnInputMouseDown;
            }
            // KeyDown is hooked on the form only.
            KeyDown += OnInputKeyDown;

            // The folder is read once, when the form is built, so registry changes made later are
            // not seen by this form.
            nowPlayingFolder = new SharedCode.Registry().GetKey("NowPlaying");
            LoadPhotos();
            slideTimer.Interval = SLIDE_SECONDS * 1000;
            slideTimer.Tick += delegate { ShowNextPhoto(); };
        }

        /// <summary>
        /// A Photoset.xml that cannot be read leaves the set empty: Exchange writes an empty set as
        /// a lone &lt;Photoset&gt; line.
        /// </summary>
        private void LoadPhotos()
        {
            string photosetPath = nowPlayingFolder + "\\Photoset.xml";
            // An empty folder setting is skipped here, so the code never looks for a Photoset.xml
            // beside a bare backslash.
            if (nowPlayingFolder != string.Empty && File.Exists(photosetPath))
            {
                try
                {
                    // Only XmlException is caught, so an unreadable set leaves photos as the empty
                    // list. Other exceptions still propagate.
                    photos = PhotoInfo.FromText(File.ReadAllText(photosetPath)).Photos;
                }
                catch (System.Xml.XmlException)
                {
                }
            }
        }

        private void StartSync()
        {
            if (syncStarted)
                return;
            syncStarted = true;
            Thread sync = new Thread(delegate () { new Exchange(false, null, null).DoWork(); });
            sync.IsBackground = true;
            sync.Start();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            ShowNextPhoto();
            slideTimer.Start();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Worked example at 1920×1080: margin is 54, and the picture is at (54,54) with size
            // 1812×810. The caption then spans y 864 to 972, and info spans 972 to 1080. The
            // caption font is max(8,27) = 27, and the info font is max(6,18) = 18.
            int margin = ClientSize.Height / 20;
            pictureBox.Bounds = new Rectangle(margin, margin, ClientSize.Width - 2 * margin, ClientSize.Height * 3 / 4);
            captionLabel.Bounds = new Rectangle(margin, pictureBox.Bottom, ClientSize.Width - 2 * margin, margin * 2);
            infoLabel.Bounds = new Rectangle(margin, captionLabel.Bottom, ClientSize.Width - 2 * margin, ClientSize.Height - captionLabel.Bottom);
            captionLabel.Font = new Font(FontFamily.GenericSansSerif, Math.Max(8, margin / 2));
            infoLabel.Font = new Font(FontFamily.GenericSansSerif, Math.Max(6, margin / 3));
            byView.ViewFont = new Font(FontFamily.GenericSansSerif, Math.Max(6, margin / 3), FontStyle.Italic);
        }

        /// <summary>
        /// Shows the next photo of the set over a new background, or the default texts when the
        /// set is empty or a photo file cannot be read.
        /// </summary>
        internal void ShowNextPhoto()
        {
            // The upper bound of Next is exclusive, so this picks 1 to 6, one value for each
            // background resource.
            BackgroundImage = Background(random.Next(1, 7));
            // The old image is detached before it is disposed, so the PictureBox never paints a
            // disposed image.
            Image previous = pictureBox.Image;
            pictureBox.Image = null;
            if (previous != null)
                previous.Dispose();

            // With 3 photos the index runs 0, 1, 2 and then wraps back to 0. With none it stays
            // -1.
            photoIndex = photos.Count == 0 ? -1 : (photoIndex + 1) % photos.Count;
            ClientPhoto photo = CurrentPhoto;
            if (photo != null && photo.Filename != null && File.Exists(nowPlayingFolder + "\\" + photo.Filename))
            {
                pictureBox.Image = PhotoWithReflection(nowPlayingFolder + "\\" + photo.Filename);
                captionLabel.Text = photo.Caption ?? string.Empty;
                infoLabel.Text = string.Empty;
                byView.DisplayPhoto = photo;
            }
            else
            {
                captionLabel.Text = Properties.Resources.DefaultInfo;
                infoLabel.Text = Properties.Resources.DefaultRSSText;
                byView.DisplayPhoto = null;
            }
            // This forces OnPaint to run, so the by-line view is redrawn for the new photo.
            Invalidate();
        }

        private static Image Background(int number)
        {
            switch (number)
            {
                case 1: return Properties.Resources.SSaverBackground1;
                case 2: return Properties.Resources.SSaverBackground2;
                case 3: return Properties.Resources.SSaverBackground3;
                case 4: return Properties.Resources.SSaverBackground4;
                case 5: return Properties.Resources.SSaverBackground5;
                // The default branch covers 6 and any other number.
                default: return Properties.Resources.SSaverBackground6;
            }
        }

        /// <summary>
        /// The photo fitted to the picture area, with its reflection below it. The file is read
        /// into memory so that the sync can replace it while it is shown.
        /// </summary>
        private Image PhotoWithReflection(string path)
        {
            using (Image original = Image.FromStream(new MemoryStream(File.ReadAllBytes(path))))
            {
                // The height may use only 0.75 of the box, leaving room for the reflection. For
                // example, a 1000×600 box and a 2000×1000 photo give min(0.5, 0.45) = 0.45, so the
                // photo is drawn at 900×450.
                double scale = Math.Min((double)pictureBox.Width / original.Width, pictureBox.Height * 0.75 / original.Height);
                // Math.Max keeps each side at least 1 pixel for very small or very thin photos.
                Size fitted = new Size(Math.Max(1, (int)(original.Width * scale)), Math.Max(1, (int)(original.Height * scale)));
                using (Bitmap picture = new Bitmap(original, fitted))
                {
                    picture.SetResolution(96, 96);
                    return ImageReflector.DrawReflection(picture, Color.Black, 80);
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The by-line view is placed again on every paint, directly under the caption and with
            // the caption's size. This way it follows any layout change made in OnResize.
            byView.Location = new Point(captionLabel.Left, captionLabel.Bottom);
            byView.Size = new Size(captionLabel.Width, captionLabel.Height);
            byView.Paint(e);
        }

        private void OnInputMouseMove(object sender, MouseEventArgs e)
        {
            Point position = Cursor.Position;
            // The first move only records the start. Positions are in screen coordinates, so one
            // start serves every control of the form. With a start of (100,100), a move to
            // (106,100) ends the program, but (105,105) does not.
            if (mouseStart == null)
                mouseStart = position;
            else if (Math.Abs(position.X - mouseStart.Value.X) > MOUSE_TOLERANCE || Math.Abs(position.Y - mouseStart.Value.Y) > MOUSE_TOLERANCE)
                EndOnInput();
        }

        private void OnInputMouseDown(object sender, MouseEventArgs e)
        {
            EndOnInput();
        }

        private void OnInputKeyDown(object sender, KeyEventArgs e)
        {
            EndOnInput();
        }

        private void EndOnInput()
        {
            // In the preview, input is ignored. Otherwise, Application.Exit ends the program,
            // closing the forms of all screens together.
            if (!preview)
                Application.Exit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer and byView are not in Controls, so base.Dispose would not dispose
                // them. They are disposed here instead.
                slideTimer.Dispose();
                byView.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
