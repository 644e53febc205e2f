/*
 * Copies one rectangle of the target display's screen into a new 24-bit RGB bitmap and returns it,
 * with the clipped rectangle, as a CaptureImage.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace Quasalia.Komado.KomadoEngine
{
    internal partial class DesktopPhotographer
    {
        /// <summary>The pixels of the required area (display coordinates, clipped to the display) as they are on the screen.</summary>
        public CaptureImage Capture(Rectangle requiredRect)
        {
            Rectangle displayRect = TargetDisplay.CurrentResolution.Rect;
            Rectangle clipRect = ClipTransferRect(requiredRect, displayRect);
            // An empty clipped area gives a zero width or height, which the Bitmap constructor
            // rejects by throwing.
            Bitmap bitmap = new Bitmap(clipRect.Width, clipRect.Height, PixelFormat.Format24bppRgb);
            try
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    // clipRect is relative to the display, so the display's origin is added. For
                    // example, a display at 1920,0 and a clip at 100,50 of 200x100 copy screen
                    // pixels from 2020,50 into the bitmap's 0,0.
                    g.CopyFromScreen(displayRect.X + clipRect.X, displayRect.Y + clipRect.Y, 0, 0, clipRect.Size);
                }
            }
            catch
            {
                // The bitmap is disposed here only on failure; on success it leaves inside the
                // returned CaptureImage.
                bitmap.Dispose();
                throw;
            }
            return new CaptureImage(bitmap, clipRect);
        }
    }
}
