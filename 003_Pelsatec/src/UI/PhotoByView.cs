/*
 * Draws a photo's By credit, or its From text when By is null, right-aligned within a rectangle
 * the caller sets. The caller supplies the photo, location, size, brush and font through
 * properties and calls Paint from a paint handler. Dispose releases the brush and font.
 */
using System;
using Pelsatec.Photos;

using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;

namespace Pelsatec.UI
{
    public class PhotoByView<T> : IDisposable where T : IPhoto
    {
        T displayPhoto;
        Point location;
        Size size;
        Brush textBrush;
        Font viewFont;
 

        public T DisplayPhoto
        {
            get { return displayPhoto; }
            set { displayPhoto = value; }
        }
        public Point Location
        {
            get { return location; }
            set { location = value; }
        }

        public Size Size
        {
            get { return size; }
            set { size = value; }
        }

        public Brush TextBrush
        {
            get { return textBrush; }
            set { textBrush = value; }
        }

        public Font ViewFont
        {
            get { return viewFont; }
            set { viewFont = value; }
        }
 
        public PhotoByView()
        {        
        }

        public void Paint(System.Windows.Forms.PaintEventArgs e)
        {
            // Nothing is drawn without a photo or when both By and From are null.
            if (displayPhoto == null)
                return;
            if (displayPhoto.By == null && displayPhoto.From == null)
                return;

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            // LineLimit shows only whole lines that fit, and EllipsisWord cuts the last visible
            // word with an ellipsis; Far alignment puts text against the right edge, and Center
            // centres it vertically.
            using (StringFormat sf = new StringFormat(StringFormatFlags.LineLimit))
            {
                sf.Alignment = StringAlignment.Far;
                sf.LineAlignment = StringAlignment.Center;
                sf.Trimming = StringTrimming.EllipsisWord;

                Rectangle r = new Rectangle(Location.X, Location.Y, Size.Width, Size.Height);
                if (displayPhoto.By == null)
                {
                    e.Graphics.DrawString(displayPhoto.From, viewFont, textBrush, r, sf);
                }
                else
                {
                    e.Graphics.DrawString(displayPhoto.By, viewFont, textBrush, r, sf);
                }
            }
        }

        /// <summary>
        /// The brush and font are treated as owned here, so one shared with other code becomes
        /// unusable there after Dispose.
        /// </summary>
        public void Dispose()
        {
            if (textBrush != null)
                textBrush.Dispose();

            if (viewFont != null)
                viewFont.Dispose();
        }
    }
}
