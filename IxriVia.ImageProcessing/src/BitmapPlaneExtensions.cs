/*
 * Extension reads on a BitmapPlane: a bilinear sampler that clamps positions into the plane, and
 * minimum and maximum scans over a ROI with inclusive Right and Bottom.
 */
using System;

namespace IxriVia.ImageProcessing
{
    public static class BitmapPlaneExtensions
    {
        /// <summary>
        /// Bilinear read at a fractional position. Positions outside the plane read the nearest
        /// edge, so the border repeats.
        /// </summary>
        public static float GetPixelInterpolate(this BitmapPlane plane, float x, float y)
        {
            int maxX = plane.Width - 1, maxY = plane.Height - 1;
            if (x < 0) x = 0; else if (x > maxX) x = maxX;
            if (y < 0) y = 0; else if (y > maxY) y = maxY;
            // Clamping makes x and y non-negative, so the int cast floors; at the last column x1
            // equals x0.
            int x0 = (int)x, y0 = (int)y;
            int x1 = Math.Min(x0 + 1, maxX), y1 = Math.Min(y0 + 1, maxY);
            float fx = x - x0, fy = y - y0;
            // E.g. x = 2.25: x0 = 2, fx = 0.25, a quarter of the way toward pixel 3.
            float top = plane[x0, y0] + (plane[x1, y0] - plane[x0, y0]) * fx;
            float bottom = plane[x0, y1] + (plane[x1, y1] - plane[x0, y1]) * fx;
            return top + (bottom - top) * fy;
        }

        public static float Min(this BitmapPlane plane, ROI roi)
        {
            // An empty ROI skips the loops and returns positive infinity; Max likewise gives
            // negative infinity.
            float min = float.PositiveInfinity;
            for (int y = roi.Top; y <= roi.Bottom; y++)
                for (int x = roi.Left; x <= roi.Right; x++)
                    if (plane[x, y] < min) min = plane[x, y];
            return min;
        }

        public static float Max(this BitmapPlane plane, ROI roi)
        {
            float max = float.NegativeInfinity;
            for (int y = roi.Top; y <= roi.Bottom; y++)
                for (int x = roi.Left; x <= roi.Right; x++)
                    if (plane[x, y] > max) max = plane[x, y];
            return max;
        }
    }
}
