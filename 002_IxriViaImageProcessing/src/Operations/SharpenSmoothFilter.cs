using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Sharpens and smooths in one pass.
    /// </summary>
    public class SharpenSmoothFilter : BitmapOperation
    {
        public float SharpenFilterStrength;
        public float SharpenFilterSize;
        public float SmoothFilterSize;

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            throw new NotImplementedException("stub");
        }
    }
}
