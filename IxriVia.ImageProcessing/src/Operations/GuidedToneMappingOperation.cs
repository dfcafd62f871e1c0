using System;
using System.Threading.Tasks;
using IxriVia.Mathematics;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Goaled-Driven Tone Mapping of HDR images.
    /// </summary>
    /// <remarks>
    /// Implements Du et.al. Goaled-Driven Tone Mapping for HDR images into LDR hardcopies (HVEI 2015); residual mapping by Park et.al. "Goal-Driven HDR-to-LDR Conversion for Color Fidelity..." (JIST 2015); and Lee/Yoon et.al. combined mapping of "Adaptive Dynamic Range Compression for Printing" (ICIP 2011, 2012) and "High-Contrast High-fidelity X-Ray Mammography Image Enhancement" (ISBI 2012).
    /// </remarks>
    public class GuidedToneMappingOperation : BitmapOperation {
        private BitmapPlane _localMean;
        private BitmapPlane localVariance;
        public int HalfWindowSize = 11;
        public float Lambda1 = 0.6f;
        public float Lambda2 = 0.1f;
        public float K0 = 0.001f;

        /// <summary>
        /// Window statistics come from plane 0 only and are shared by every plane. The window is
        /// clipped at the borders, so edge pixels average fewer samples. Each pixel rescans up to
        /// (2*HalfWindowSize+1)^2 values, which is 529 at the default of 11.
        /// </summary>
        private void ComputeMeanAndVariance() {
            var srcPlane = GetSource()[0];
            _localMean = new BitmapPlane(srcPlane.Width, srcPlane.Height);
            localVariance = new BitmapPlane(srcPlane.Width, srcPlane.Height);

            Parallel.For(0, srcPlane.Height, y => {
                var fromY = Math.Max(y - HalfWindowSize, 0);
                var toY = Math.Min(y + HalfWindowSize, srcPlane.Height - 1);
                for (int x = 0; x < srcPlane.Width; x++) {
                    var fromX = Math.Max(x - HalfWindowSize, 0);
                    var toX = Math.Min(x + HalfWindowSize, srcPlane.Width - 1);
                    var updater = new VarianceUpdater();
                    for (var y2 = fromY; y2 <= toY; y2++) {
                        for (var x2 = fromX; x2 <= toX; x2++) {
                            updater.Add(srcPlane[x2, y2]);
                        }
                    }
                    _localMean[x, y] = (float)updater.Average();
                    localVariance[x, y] = (float)updater.Variance();
                }
            });
        }

        /// <summary>
        /// The statistics must exist before base.Apply runs ApplyToPlane, which reads them for
        /// every plane.
        /// </summary>
        public override void Apply() {
            ComputeMeanAndVariance();
            base.Apply();
        }

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane) {
            dstPlane.New(srcPlane.Width, srcPlane.Height);
            Parallel.For(0, srcPlane.Height, y => {
                for (int x = 0; x < srcPlane.Width; x++) {
                    // The gain is 1 / max(mean^Lambda1 * variance^Lambda2, K0). K0 caps the gain
                    // at 1000 with the default 0.001, so flat or dark regions do not blow up. Zero
                    // variance gives a product of 0 when Lambda2 > 0.
                    var w = 1f / Math.Max(RealMath.Pow(_localMean[x, y], Lambda1) * RealMath.Pow(localVariance[x, y], Lambda2), K0);
                    dstPlane[x, y] = w * srcPlane[x, y];
                }
            });
        }
    }
}
