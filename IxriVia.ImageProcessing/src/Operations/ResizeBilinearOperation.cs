using System;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Resizes by bilinear interpolation between the four nearest source pixels.
    /// </summary>
    public class ResizeBilinearOperation : AbstractResizeOperation
    {
        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            dstPlane.New(NewWidth, NewHeight);
            ApplyToPlaneParallel(srcPlane, dstPlane);
        }

        /// <summary>
        /// Resamples src into dst at dst's present size, rows in parallel. Pixel centres are
        /// matched, so halving averages each 2x2 block; positions beyond the border take the edge
        /// pixels.
        /// </summary>
        public static void ApplyToPlaneParallel(BitmapPlane src, BitmapPlane dst)
        {
            float scaleX = (float)src.Width / dst.Width;
            float scaleY = (float)src.Height / dst.Height;
            Parallel.For(0, dst.Height, y =>
            {
                float sy = Math.Min(Math.Max((y + 0.5f) * scaleY - 0.5f, 0), src.Height - 1);
                int y0 = (int)sy;
                int y1 = Math.Min(y0 + 1, src.Height - 1);
                float fy = sy - y0;
                for (int x = 0; x < dst.Width; x++)
                {
                    float sx = Math.Min(Math.Max((x + 0.5f) * scaleX - 0.5f, 0), src.Width - 1);
                    int x0 = (int)sx;
                    int x1 = Math.Min(x0 + 1, src.Width - 1);
                    float fx = sx - x0;
                    float top = src[x0, y0] + (src[x1, y0] - src[x0, y0]) * fx;
                    float bottom = src[x0, y1] + (src[x1, y1] - src[x0, y1]) * fx;
                    dst[x, y] = top + (bottom - top) * fy;
                }
            });
        }
    }
}
