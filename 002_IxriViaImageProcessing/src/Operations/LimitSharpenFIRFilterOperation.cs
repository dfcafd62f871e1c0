using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Limited sharpening with an FIR filter.
    /// </summary>
    public class LimitSharpenFIRFilterOperation : BitmapOperation
    {
        public float FilterStrength;
        public int Iterations;

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            throw new NotImplementedException("stub");
        }
    }
}
