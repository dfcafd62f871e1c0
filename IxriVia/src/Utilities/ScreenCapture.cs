using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;

namespace IxriVia.Utilities
{
    public class ScreenCapture
    {
        /// <summary>
        /// A negative index captures the whole virtual desktop across all monitors; other values
        /// index Screen.AllScreens and throw when out of range.
        /// </summary>
        public static Bitmap Capture(int screenIndex)
        {
            Rectangle screenRect;
            if (screenIndex < 0)
            {
                screenRect = SystemInformation.VirtualScreen;
            }
            else
            {
                screenRect = Screen.AllScreens[screenIndex].Bounds;
            }

            // The caller owns and disposes the bitmap.
            Bitmap bmp = new Bitmap(screenRect.Width, screenRect.Height, PixelFormat.Format32bppArgb);

            using (Graphics gfx = Graphics.FromImage(bmp))
            {
                // Copies from the screen rectangle's origin, which may be negative on the virtual
                // desktop, to 0,0 in the bitmap.
                gfx.CopyFromScreen(screenRect.X, screenRect.Y, 0, 0, screenRect.Size, CopyPixelOperation.SourceCopy);
            }
            
            return bmp;
        }

        /// <summary>
        /// Captures width × height pixels from x, y. A negative index takes x, y as desktop
        /// coordinates (as Cursor.Position gives them); other values take them relative to the top
        /// left of Screen.AllScreens[screenIndex].
        /// </summary>
        public static Bitmap Capture(int screenIndex, int x, int y, int width, int height)
        {
            Point origin = screenIndex < 0 ? Point.Empty : Screen.AllScreens[screenIndex].Bounds.Location;
            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Graphics gfx = Graphics.FromImage(bmp))
            {
                gfx.CopyFromScreen(origin.X + x, origin.Y + y, 0, 0, bmp.Size, CopyPixelOperation.SourceCopy);
            }
            return bmp;
        }
    }
}
