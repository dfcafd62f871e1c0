using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Halves width and height by averaging each 2x2 block; an odd last row or column is dropped.
    /// </summary>
    public class ResizeHalfOperation : BitmapOperation
    {
        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            dstPlane.New(srcPlane.Width / 2, srcPlane.Height / 2);
            Parallel.For(0, dstPlane.Height, y =>
            {
                for (int x = 0; x < dstPlane.Width; x++)
                    dstPlane[x, y] = 0.25f * (srcPlane[2 * x, 2 * y] + srcPlane[2 * x + 1, 2 * y]
                        + srcPlane[2 * x, 2 * y + 1] + srcPlane[2 * x + 1, 2 * y + 1]);
            });
        }
    }
}
