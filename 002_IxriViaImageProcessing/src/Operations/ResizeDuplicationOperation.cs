using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Resizes by duplicating pixels.
    /// </summary>
    public class ResizeDuplicationOperation : AbstractResizeOperation
    {
        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            throw new NotImplementedException("stub");
        }
    }
}
