using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Halves the image size (2x downsampling).
    /// </summary>
    public class ResizeHalfOperation : BitmapOperation
    {
        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            throw new NotImplementedException("stub");
        }
    }
}
