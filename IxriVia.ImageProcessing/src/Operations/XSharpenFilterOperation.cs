using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// XSharpen filter: each pixel moves toward whichever of the minimum and maximum of its 3x3
    /// neighbourhood is nearer, so edges get steeper and no value leaves the local range.
    /// FilterStrength s moves it s / (s + 1) of the way (1 is half way); each iteration works on the
    /// result of the one before.
    /// </summary>
    public class XSharpenFilterOperation : BitmapOperation
    {
        public int FilterStrength = 1;
        public int Iterations = 1;

        /// <summary>
        /// Only the length counts for the min/max filter: 3 pixels across.
        /// </summary>
        private static readonly float[] MinMaxKernel = { 1, 1, 1 };

        protected override unsafe void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            float weight = FilterStrength / (FilterStrength + 1f);
            dstPlane.Assign(srcPlane);
            BitmapPlane minPlane = new BitmapPlane(), maxPlane = new BitmapPlane();
            for (int i = 0; i < Iterations; i++)
            {
                Parallel.Invoke(
                    () => FIRMinMaxOperation.MinFilter(dstPlane, minPlane, MinMaxKernel),
                    () => FIRMinMaxOperation.MaxFilter(dstPlane, maxPlane, MinMaxKernel));

                Parallel.For(0, dstPlane.Height, y =>
                {
                    fixed (float* dstRowPtr = &dstPlane.Elements[y, 0])
                    fixed (float* minRowPtr = &minPlane.Elements[y, 0])
                    fixed (float* maxRowPtr = &maxPlane.Elements[y, 0])
                    {
                        for (int x = 0; x < dstPlane.Width; x++)
                        {
                            float value = dstRowPtr[x];
                            // In a flat area min and max equal the value, so nothing moves.
                            float target = value - minRowPtr[x] < maxRowPtr[x] - value ? minRowPtr[x] : maxRowPtr[x];
                            dstRowPtr[x] = value + (target - value) * weight;
                        }
                    }
                });
            }
        }
    }
}
