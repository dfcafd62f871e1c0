/*
 * Re-tags a bitmap with NewGamma, optionally converting the pixels. Apply first records the
 * current gamma, taken from the source or, with no source, from the destination. The base class
 * then runs ApplyToPlane on each plane, and afterwards NewGamma is written onto the destination.
 * With ConvertPixels off, planes are only copied.
 */
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    public class SetGammaOperation : BitmapFlexOperation
    {
        public float NewGamma = BitmapGammaLookup.DefaultMonitorGamma;
        public bool ConvertPixels = true;
        float _oldGamma;

        public override void Apply()
        {
            if (SrcBitmap != null)
            {
                _oldGamma = SrcBitmap.Gamma;
            }
            else
            {
                _oldGamma = DstBitmap.Gamma;
            }
            base.Apply();
            DstBitmap.Gamma = NewGamma;
        }
        public static unsafe void GammaAdjust(BitmapPlane srcPlane, BitmapPlane dstPlane, float gamma)
        {
            if (gamma == 1.0f)
            {
                dstPlane.Assign(srcPlane);
                return;
            }
            // The ratio passed in is inverted: old gamma 1 and NewGamma 2.2 give 1/2.2, so the
            // exponent is 2.2 and 0.5 becomes about 0.218.
            gamma = 1.0f / gamma;
            dstPlane.New(srcPlane.Width, srcPlane.Height);
            Parallel.For(0, srcPlane.Height, (int y) =>
            {
                fixed (float* p = &srcPlane.Elements[y, 0])
                {
                    fixed (float* dp = &dstPlane.Elements[y, 0])
                    {
                        // Values of zero or below are written as 0 rather than raised to a power.
                        for(int x = 0; x < srcPlane.Width; x++)
                            if (p[x] > 0)
                                dp[x] = RealMath.Pow(p[x], gamma);
                            else
                                dp[x] = 0;
                    }
                }
            });
        }
        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            if(ConvertPixels)
            {
                GammaAdjust(srcPlane, dstPlane, _oldGamma/ NewGamma);
            }
            else if (srcPlane != dstPlane)
            {
                dstPlane.Assign(srcPlane);
            }
        }
    }
}
