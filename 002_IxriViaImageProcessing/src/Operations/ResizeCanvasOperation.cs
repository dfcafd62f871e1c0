using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Changes the canvas size to NewWidth x NewHeight without resampling.
    /// </summary>
    public class ResizeCanvasOperation : AbstractResizeOperation
    {
        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            throw new NotImplementedException("stub");
        }
    }
}
