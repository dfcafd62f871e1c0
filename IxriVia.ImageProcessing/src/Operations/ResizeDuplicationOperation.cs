namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Resizes the canvas and fills it with copies of the image, tiled from the top left.
    /// </summary>
    public class ResizeDuplicationOperation : ResizeCanvasOperation
    {
        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            dstPlane.New(NewWidth, NewHeight);
            for (int y = 0; y < NewHeight; y += srcPlane.Height)
                for (int x = 0; x < NewWidth; x += srcPlane.Width)
                    dstPlane.Paste(srcPlane, x, y);
        }
    }
}
