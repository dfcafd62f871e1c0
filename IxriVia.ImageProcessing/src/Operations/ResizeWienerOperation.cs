using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Interpolates each output pixel from M neighbouring source pixels per direction with the
    /// Wiener (least mean square) weights of an image model whose pixel correlation falls off as
    /// exp(-d^2/2) with a little noise; for M = 6 at half-pixel positions they come close to the
    /// (1, -5, 20, 20, -5, 1) / 32 filter. On reduction the distances shrink by the reduction
    /// factor and the tap count grows by it, so the filter also low-passes.
    /// </summary>
    public class ResizeWienerOperation : AbstractResizeOperation
    {
        /// <summary>
        /// Number of taps per direction.
        /// </summary>
        public int M = 4;

        private const double NoiseToSignal = 1e-3;

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            Resample(srcPlane, dstPlane, NewWidth, NewHeight, Weights);
        }

        private float[] Weights(float center, float scale, out int first)
        {
            double stretch = Math.Min(scale, 1f);
            int taps = (int)Math.Ceiling(M / stretch);
            first = (int)Math.Floor(center) - (taps - 1) / 2;
            // Normal equations R w = r: R holds the correlations between the taps, r those between
            // each tap and the output position.
            var r = new double[taps, taps + 1];
            for (int i = 0; i < taps; i++)
            {
                for (int j = 0; j < taps; j++)
                    r[i, j] = Correlation((i - j) * stretch) + (i == j ? NoiseToSignal : 0);
                r[i, taps] = Correlation((first + i - center) * stretch);
            }
            // Gaussian elimination; R is symmetric positive definite, so no pivoting is needed.
            for (int k = 0; k < taps; k++)
                for (int i = k + 1; i < taps; i++)
                {
                    double f = r[i, k] / r[k, k];
                    for (int j = k; j <= taps; j++) r[i, j] -= f * r[k, j];
                }
            var weights = new float[taps];
            for (int i = taps - 1; i >= 0; i--)
            {
                double sum = r[i, taps];
                for (int j = i + 1; j < taps; j++) sum -= r[i, j] * weights[j];
                weights[i] = (float)(sum / r[i, i]);
            }
            return Normalize(weights);
        }

        private static double Correlation(double distance)
        {
            return Math.Exp(-0.5 * distance * distance);
        }
    }
}
