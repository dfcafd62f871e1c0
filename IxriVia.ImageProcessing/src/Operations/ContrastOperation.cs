using IxriVia.Mathematics;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Performs an increase in contrast (midtone stretch). Contrast can be between -1 and infinity; 0.0f is no contrast.
    /// </summary>
    /// <remarks>
    /// The function is defined as the piecewise curve <blockquote>y = (2x)^(contrast+1) / 2, if x &lt;= 0.5</blockquote> or <blockquote>y = 1 - (2(1-x))^(1+contrast) / 2, if x &gt; 0.5</blockquote>.
    /// </remarks>
    public class ContrastOperation : InPlaceBitmapOperation {
        public float Contrast = 0;

        /// <summary>
        /// Contrast 0 gives gamma 1, the identity curve, so the plane is left untouched. Values
        /// below -1 give a negative exponent, which inverts the curve.
        /// </summary>
        public static unsafe void ApplyContrast(BitmapPlane plane, float contrast) {
            if (contrast == 0)
                return;
            Parallel.For(0, plane.Height, y => {
                fixed (float* rowPtr = &plane.Elements[y, 0]) {
                    float gamma = (contrast + 1);
                    for (int x = plane.Width, i = 0; i < x; i++) {
                        float val = rowPtr[i];
                        // Values at or outside 0 and 1 are copied unchanged, so out-of-range data
                        // is not raised to a power. Both halves of the curve meet at 0.5, giving
                        // 0.5.
                        if (val > 0 && val < 1)
                        {
                            // Example with contrast 1: 0.25 maps to (0.5)^2 / 2 = 0.125, and 0.75
                            // maps to 1 - 0.125 = 0.875.
                            if (val <= 0.5f)
                                val = RealMath.Pow(val * 2f, gamma) * 0.5f;
                            else
                                val = 1 - RealMath.Pow((1 - val) * 2f, gamma) * 0.5f;
                        }
                        rowPtr[i] = val;
                    }
                }
            });
        }

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane plane) {
            ApplyContrast(plane, Contrast);
        }
    }
}
