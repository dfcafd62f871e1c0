using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Resizes with a Wiener interpolation filter of size M.
    /// </summary>
    public class ResizeWienerOperation : AbstractResizeOperation
    {
        public int M;

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            throw new NotImplementedException("stub");
        }
    }
}
