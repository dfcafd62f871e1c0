using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Resizes with bilinear interpolation.
    /// </summary>
    public class ResizeBilinearOperation : AbstractResizeOperation
    {
        public static void ApplyToPlaneParallel(BitmapPlane src, BitmapPlane dst)
        {
            throw new NotImplementedException("stub");
        }

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            throw new NotImplementedException("stub");
        }
    }
}
