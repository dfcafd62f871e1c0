using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Resizes and sharpens edges by warping.
    /// </summary>
    public class ResizeWarpSharpOperation : AbstractResizeOperation
    {
        public float EdgeSharpening;

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            throw new NotImplementedException("stub");
        }
    }
}
