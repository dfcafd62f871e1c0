using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Resizes bilinearly and then warp-sharpens at the new scale, which pulls the soft edges of
    /// the enlargement back toward steps.
    /// </summary>
    public class ResizeWarpSharpOperation : AbstractResizeOperation
    {
        /// <summary>
        /// Displacement scaling of the warp sharpening, per unit of enlargement.
        /// </summary>
        public float EdgeSharpening = 0.4f;

        public override void Apply()
        {
            PlanarBitmap src = GetSource();
            // An edge spreads over about one pixel per unit of enlargement, so the edge map
            // smoothing and the displacement grow with the enlargement.
            float zoom = Math.Max((float)NewWidth / src.Width, (float)NewHeight / src.Height);
            var resized = new PlanarBitmap(src.Gamma);
            new ResizeBilinearOperation { SrcBitmap = src, DstBitmap = resized, NewWidth = NewWidth, NewHeight = NewHeight }.Apply();
            new WarpSharpFilterOperation
            {
                SrcBitmap = resized,
                DstBitmap = DstBitmap,
                DisplacementScale = EdgeSharpening * zoom,
                EdgeMapSmoothing = zoom,
                MaxDisplacement = zoom
            }.Apply();
        }
    }
}
