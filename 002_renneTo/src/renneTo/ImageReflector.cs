using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace renneTo
{
    /// <summary>
    /// Builds a new image that holds the source picture with a mirrored, fading copy of its lower
    /// part underneath.
    /// </summary>
    public class ImageReflector
    {
        /// <summary>
        /// _Reflectivity is used as a 0-255 scale. At 255 the reflection is as tall as the picture,
        /// and at 0 no reflection is added.
        /// </summary>
        public static System.Drawing.Image DrawReflection(System.Drawing.Image _Image, System.Drawing.Color _BackgroundColor, int _Reflectivity)
        {
            
            // The caller owns the returned bitmap and must dispose it.
            System.Drawing.Bitmap imageWithReflection; // Declare a bitmap variable to store what we are going to produce.

            // The bitmap holds the original image plus the reflected part below it.
            int finalHeight = (int)(_Image.Height + _Image.Height * (_Reflectivity / 255f));

            //  Make sure that the resolution is correctly set.
            imageWithReflection = new System.Drawing.Bitmap(_Image.Width, finalHeight, PixelFormat.Format24bppRgb);
            // Copying the source DPI keeps the result the same physical size as the picture it
            // extends.
            imageWithReflection.SetResolution(_Image.HorizontalResolution, _Image.VerticalResolution);

            
            // Declare a Graphics variable to draw graphics onto the new bitmap.
            using (System.Drawing.Graphics graphicsFinalImage = System.Drawing.Graphics.FromImage(imageWithReflection))
            {

                // Clear the background of the new bitmap with the background color specified
                graphicsFinalImage.Clear(_BackgroundColor); 
                                // Draw the image we got as a parameter onto it at position 0,0.
                graphicsFinalImage.DrawImage(_Image, new System.Drawing.Point(0, 0));
                // Smooth this image a little bit to get a result with better quality.
                graphicsFinalImage.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                // Declare and setup the rectangle below the original image where the reflection is drawn.
                 System.Drawing.Rectangle rectImagePart = new System.Drawing.Rectangle(0, _Image.Size.Height, _Image.Size.Width, _Image.Size.Height);


                // Setup the heigth we are going to use for the reflection effect. This is _Reflectivity/255 of the height of the original image.
                int reflectionHeight = _Image.Height * _Reflectivity / 255;
                // No bitmap can be 0 pixels high: with no reflection the picture alone is returned.
                if (reflectionHeight == 0)
                    return imageWithReflection;


                // Create a new bitmap in which we will draw the mirrored, cropped version of the original image.
                using System.Drawing.Image imgReflection = new System.Drawing.Bitmap(_Image.Width, reflectionHeight);

                // Declare a Graphics variable to draw graphics onto the new bitmap.
                using (System.Drawing.Graphics graphicsReflection = System.Drawing.Graphics.FromImage(imgReflection))
                {
                    // Draw the bottom part of the original image into the new bitmap.
                    graphicsReflection.DrawImage(_Image, new System.Drawing.Rectangle(0, 0, imgReflection.Width, imgReflection.Height), 0, _Image.Height - imgReflection.Height, imgReflection.Width, imgReflection.Height, System.Drawing.GraphicsUnit.Pixel);
                }

                // Flip the reflection image.
                imgReflection.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);

                // Rectangle (in the reflection image) in which to draw the reflection part of our final bitmap to.
                System.Drawing.Rectangle recPart = new System.Drawing.Rectangle(rectImagePart.X, rectImagePart.Y, rectImagePart.Width, rectImagePart.Height * _Reflectivity / 255);

                // Draw the reflection image onto our final image
                graphicsFinalImage.DrawImage(imgReflection, recPart);


                // Setup a brush to draw a transparency gradient image onto the image
                using System.Drawing.Drawing2D.LinearGradientBrush myBrush = new System.Drawing.Drawing2D.LinearGradientBrush(recPart, System.Drawing.Color.FromArgb(255 - _Reflectivity, _BackgroundColor), _BackgroundColor, 90, false);
                // The gradient runs downward from alpha 255 - _Reflectivity to fully opaque
                // background. With _Reflectivity 200, the top of the reflection is covered at
                // alpha 55 and the bottom becomes solid background.
                graphicsFinalImage.FillRectangle(myBrush, recPart);
            }
            
            // Returned as Image even though it is always a 24bpp Bitmap. Its background is fully
            // opaque.
            return imageWithReflection;
        }
    }
}
