/*
 * Sharpens each plane by adding a highpass-filtered copy of the source, then clamps the sum
 * between min-filtered and max-filtered copies of the source. The min, max and highpass planes are
 * built in parallel, each from its own copy of the source. Parallel.Invoke returns only after all
 * three are done, so they are complete before the per-pixel combine reads them.
 */
using IxriVia.Mathematics;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using IxriVia.ImageProcessing;

namespace IxriVia.ImageProcessing.Operations {
    public class LimitSharpenIIRFilterOperation : BitmapOperation {
        public float FilterStrength = 1;
        public float MinMaxFilterSize = 1f;
        public float SharpenFilterSize = 1;

        protected override unsafe void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane) {
            BitmapPlane minPlane = null, maxPlane = null, highpassPlane = null;
            // Each task filters a separate copy, because MinFilter, MaxFilter and highpass.Apply
            // are given the plane itself to work on.
            Parallel.Invoke(() => {
                minPlane = new BitmapPlane(srcPlane);
                IIRMinMaxOperation.MinFilter(minPlane, MinMaxFilterSize);
            }, () => {
                maxPlane = new BitmapPlane(srcPlane);
                IIRMinMaxOperation.MaxFilter(maxPlane, MinMaxFilterSize);
            }, () => {
                var highpass = new IIRHighpassOperation();
                highpass.Scale = FilterStrength;
                highpass.FilterSize = SharpenFilterSize;
                highpassPlane = new BitmapPlane(srcPlane);
                highpass.Apply(highpassPlane);
            });

            dstPlane.New(srcPlane.Width, srcPlane.Height);
            Parallel.For(0, dstPlane.Height, y => {
                fixed (float* srcRowPtr = &srcPlane.Elements[y, 0])
                fixed (float* dstRowPtr = &dstPlane.Elements[y, 0])
                fixed (float* minRowPtr = &minPlane.Elements[y, 0])
                fixed (float* maxRowPtr = &maxPlane.Elements[y, 0])
                fixed (float* highpassRowPtr = &highpassPlane.Elements[y, 0]) {
                    // For example, a source value of 0.5 plus a highpass value of 0.3 gives 0.8,
                    // which is held to 0.7 when the local max is 0.7.
                    for (int x = 0; x < dstPlane.Width; x++)
                        dstRowPtr[x] = RealMath.EnsureRange(srcRowPtr[x] + highpassRowPtr[x], minRowPtr[x], maxRowPtr[x]);
                }
            });
        }
    }
}
