/*
 * Each output pixel is the local mean of the source plane around it, read from one cached sum
 * lookup per plane. SourceChanged drops the cache array; Apply then sizes it to the source's plane
 * count, and ApplyToPlane builds each plane's lookup the first time that plane is processed and
 * reuses it afterwards.
 */
using IxriVia.Mathematics;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using IxriVia.ImageProcessing;

namespace IxriVia.ImageProcessing.Operations {
    /// <summary>
    /// Smooths using simple averaged sum-lookup filter.
    /// </summary>
    public class FIRSmoothOperation : BitmapOperation {
        private BitmapRectSumLookup[] _sumLUT;

        public override void SourceChanged() {
            _sumLUT = null;
        }

        public int FilterSize;

        public override void Apply() {
            if (_sumLUT == null)
                _sumLUT = new BitmapRectSumLookup[GetSource().PlaneCount];
            base.Apply();
        }

        protected override unsafe void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane, int iPlane) {
            var sumLUT = _sumLUT[iPlane] ?? (_sumLUT[iPlane] = new BitmapRectSumLookup(srcPlane));
            // FilterSize is reassigned on every call, so a reused lookup still gets the
            // operation's current FilterSize.
            sumLUT.FilterSize = FilterSize;
            dstPlane.New(srcPlane.Width, srcPlane.Height);
            Parallel.For(0, dstPlane.Height, y => {
                fixed (float* dstRowPtr = &dstPlane.Elements[y, 0]) {
                    var w = dstPlane.Width;
                    float* dp = dstRowPtr;
                    for (int x = 0; x < w; x++, dp++) {
                        *dp = sumLUT.LocalMean(x, y);
                    }
                }
            });
        }
    }
}
