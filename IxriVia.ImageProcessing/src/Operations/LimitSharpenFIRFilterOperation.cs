using System.Threading.Tasks;
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Limited sharpening with an FIR filter: a 3x3 highpass is added to the plane and the sum is
    /// clamped to the minimum and maximum of the 3x3 neighbourhood, so edges get steeper without
    /// halos. Each iteration sharpens the result of the one before.
    /// </summary>
    public class LimitSharpenFIRFilterOperation : BitmapOperation
    {
        public float FilterStrength = 1;
        public int Iterations = 1;

        /// <summary>
        /// Only the length counts for the min/max filter: 3 pixels across.
        /// </summary>
        private static readonly float[] MinMaxKernel = { 1, 1, 1 };

        protected override unsafe void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            // The pixel minus the mean of its eight neighbours, times the strength; a flat area
            // gives zero.
            var kernel = new MatrixFloat(3, 3);
            kernel.Fill(-FilterStrength / 8);
            kernel[1, 1] = FilterStrength;

            dstPlane.Assign(srcPlane);
            BitmapPlane minPlane = new BitmapPlane(), maxPlane = new BitmapPlane(), highpassPlane = new BitmapPlane();
            for (int i = 0; i < Iterations; i++)
            {
                // All three only read dstPlane, so they run concurrently.
                Parallel.Invoke(
                    () => FIRMinMaxOperation.MinFilter(dstPlane, minPlane, MinMaxKernel),
                    () => FIRMinMaxOperation.MaxFilter(dstPlane, maxPlane, MinMaxKernel),
                    () => FIRFilterOperation.ApplyToPlane(dstPlane, highpassPlane, kernel));

                Parallel.For(0, dstPlane.Height, y =>
                {
                    fixed (float* dstRowPtr = &dstPlane.Elements[y, 0])
                    fixed (float* minRowPtr = &minPlane.Elements[y, 0])
                    fixed (float* maxRowPtr = &maxPlane.Elements[y, 0])
                    fixed (float* highpassRowPtr = &highpassPlane.Elements[y, 0])
                    {
                        for (int x = 0; x < dstPlane.Width; x++)
                            dstRowPtr[x] = RealMath.EnsureRange(dstRowPtr[x] + highpassRowPtr[x], minRowPtr[x], maxRowPtr[x]);
                    }
                });
            }
        }
    }
}
