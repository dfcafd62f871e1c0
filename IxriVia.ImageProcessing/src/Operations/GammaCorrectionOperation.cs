/*
 * Applies a power-law curve, raising each element of the destination planes to 1/Gamma; the
 * monitor-gamma methods set Gamma to the default monitor gamma or its reciprocal and then run
 * Apply.
 */
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing.Operations
{
    class GammaCorrectionOperation : BitmapFlexOperation
    {
        public double Gamma;
            
        public void RemoveMonitorGamma()
        {
            Gamma = 1.0f / BitmapGammaLookup.DefaultMonitorGamma;
            Apply();
        }
        public void ApplyMonitorGamma()
        {
            Gamma = BitmapGammaLookup.DefaultMonitorGamma;
            Apply();
        }

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane, int planeIndex)
        {
            if (Gamma == 1.0f)
                return;
            // Example: Gamma 2.2 gives p of about 0.4545, so 0.25 becomes about 0.533.
            float p = (float)(1.0 / Gamma);
            dstPlane.ProcessElementWise((v) => RealMath.Pow(v, p));
        }
    }
}
