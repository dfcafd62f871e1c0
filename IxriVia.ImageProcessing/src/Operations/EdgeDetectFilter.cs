using System;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Edge strength of a plane: the Sobel gradient magnitude (in value change per pixel) of the
    /// plane smoothed by the IIR filter of FilterSize, times Scale.
    /// </summary>
    public class EdgeDetectFilter : BitmapOperation
    {
        public float FilterSize = 1;
        public float Scale = 1;

        public void Apply(BitmapPlane src, BitmapPlane dst)
        {
            ApplyToPlane(src, dst);
        }

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            var smooth = new BitmapPlane(srcPlane);
            smooth.IIRSmooth(FilterSize);
            BitmapPlane horz = new BitmapPlane(), vert = new BitmapPlane();
            SobelGradients(smooth, horz, vert);
            dstPlane.TakeOver(CreateEdgeMap(horz, vert));
            dstPlane.Mult(Scale);
        }

        /// <summary>
        /// Gradient magnitude sqrt(h² + v²) of a horizontal and a vertical gradient plane.
        /// </summary>
        public static BitmapPlane CreateEdgeMap(BitmapPlane horzGradient, BitmapPlane vertGradient)
        {
            var map = new BitmapPlane(horzGradient.Width, horzGradient.Height);
            Parallel.For(0, map.Height, y =>
            {
                for (int x = 0; x < map.Width; x++)
                    map.Elements[y, x] = (float)Math.Sqrt(horzGradient.Elements[y, x] * horzGradient.Elements[y, x] +
                                                          vertGradient.Elements[y, x] * vertGradient.Elements[y, x]);
            });
            return map;
        }

        /// <summary>
        /// Sobel derivatives divided by 8, so a ramp rising by s per pixel gives s. Pixels outside
        /// the plane repeat the border.
        /// </summary>
        internal static void SobelGradients(BitmapPlane src, BitmapPlane horz, BitmapPlane vert)
        {
            int w = src.Width, h = src.Height;
            var s = src.Elements;
            horz.New(w, h);
            vert.New(w, h);
            Parallel.For(0, h, y =>
            {
                int ym = Math.Max(y - 1, 0), yp = Math.Min(y + 1, h - 1);
                for (int x = 0; x < w; x++)
                {
                    int xm = Math.Max(x - 1, 0), xp = Math.Min(x + 1, w - 1);
                    horz.Elements[y, x] = (s[ym, xp] + 2 * s[y, xp] + s[yp, xp] - s[ym, xm] - 2 * s[y, xm] - s[yp, xm]) / 8;
                    vert.Elements[y, x] = (s[yp, xm] + 2 * s[yp, x] + s[yp, xp] - s[ym, xm] - 2 * s[ym, x] - s[ym, xp]) / 8;
                }
            });
        }
    }
}
