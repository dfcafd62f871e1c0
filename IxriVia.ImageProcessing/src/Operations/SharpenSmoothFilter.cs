using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Sharpens and smooths in one pass: the plane is smoothed a little (SmoothFilterSize) to
    /// calm noise, and the detail between that and a wider smoothing (SharpenFilterSize) is added
    /// back SharpenFilterStrength times.
    /// </summary>
    public class SharpenSmoothFilter : BitmapOperation
    {
        public float SharpenFilterStrength = 1;
        public float SharpenFilterSize = 4;
        public float SmoothFilterSize = 1;

        protected override unsafe void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            BitmapPlane widePlane = new BitmapPlane(srcPlane);
            dstPlane.Assign(srcPlane);
            Parallel.Invoke(
                () => IIRSmoothOperation.Apply(dstPlane, SmoothFilterSize),
                () => IIRSmoothOperation.Apply(widePlane, SharpenFilterSize));

            Parallel.For(0, dstPlane.Height, y =>
            {
                fixed (float* dstRowPtr = &dstPlane.Elements[y, 0])
                fixed (float* wideRowPtr = &widePlane.Elements[y, 0])
                {
                    for (int x = 0; x < dstPlane.Width; x++)
                        dstRowPtr[x] += (dstRowPtr[x] - wideRowPtr[x]) * SharpenFilterStrength;
                }
            });
        }
    }
}
