using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Changes the canvas size without resampling: the image stays at the top left, is cropped on
    /// the right and bottom when the canvas shrinks, and padded there with 0 when it grows.
    /// </summary>
    public class ResizeCanvasOperation : AbstractResizeOperation
    {
        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            dstPlane.New(NewWidth, NewHeight);
            Array.Clear(dstPlane.Elements, 0, dstPlane.Size);
            dstPlane.Paste(srcPlane);
        }
    }
}
