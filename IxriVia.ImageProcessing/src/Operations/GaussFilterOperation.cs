/*
 * Blurs with a normalised 1-D Gaussian as a separable filter: one pass with the row kernel, then a
 * second pass with it transposed.
 */
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing.Operations
{
    #region Class GaussFilterOperation

    public class GaussFilterOperation : FIRFilterOperation
    {
        public double Sigma;

        public override void Apply()
        {
            // The kernel is rebuilt on every call because Transpose changes it in place;
            // (int)(Sigma * 3) | 1 is always odd, so Sigma 2 gives 7 taps.
            Kernel = TextureGenerator.CreateGaussTexture((int)(Sigma * 3) | 1, 1, Sigma);
            Kernel.Mult(1f / Kernel.Sum());
            base.Apply();
            Kernel.Transpose();
            var source = SrcBitmap;
            try
            {
                SrcBitmap = null;
                base.Apply();
            }
            finally
            {
                SrcBitmap = source;
            }
        }
    }

    #endregion Class GaussFilterOperation
}
