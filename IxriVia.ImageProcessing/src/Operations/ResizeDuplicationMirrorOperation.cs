namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Resizes an image by passing an edge mirroring and flipping a tiled mosaic.
    /// </summary>
    public class ResizeDuplicationMirrorOperation : ResizeCanvasOperation
    {
        /// <summary>
        /// Builds a 2x2 tile set: the source, its mirror to the right, its flip below, and the
        /// flipped mirror in the corner. Each copy is made only when the target grows in that
        /// direction.
        /// </summary>
        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            // Unless the host wants to shrink the image, we must create some duplications 
            var mosaic = new BitmapPlane[2,2];
            mosaic[0, 0] = srcPlane;
            if (NewWidth > srcPlane.Width)
            {
                mosaic[1, 0] = new BitmapPlane();
                MirrorOperation.Apply(mosaic[0,0], mosaic[1,0]);
            }
            if (NewHeight > srcPlane.Height)
            {
                mosaic[0, 1] = new BitmapPlane();
                FlipOperation.Apply(mosaic[0,0], mosaic[0,1]);
                if (NewWidth > srcPlane.Width)
                {
                    mosaic[1, 1] = new BitmapPlane();
                    FlipOperation.Apply(mosaic[1,0], mosaic[1,1]);
                }
            }

            // Now, deploy the mosaic onto the destination plane. Pasting will clip the duplicates.
            dstPlane.New(NewWidth, NewHeight);
            // i and j alternate 0,1,0,..., so neighbouring tiles meet as reflections. For example,
            // width 100 to 250 pastes tiles 0,1,0 at x=0,100,200.
            for (int y = 0, j = 0; y < NewHeight; y += srcPlane.Height, j = (j + 1) % 2)
            {
                for (int x = 0, i = 0; x < NewWidth; x += srcPlane.Width, i = (i + 1) % 2)
                    dstPlane.Paste(mosaic[i, j], x, y);
            }
        }
    }
}
