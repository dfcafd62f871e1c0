using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// XSharpen filter.
    /// </summary>
    public class XSharpenFilterOperation : BitmapOperation
    {
        public int FilterStrength;
        public int Iterations;

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            throw new NotImplementedException("stub");
        }
    }
}
