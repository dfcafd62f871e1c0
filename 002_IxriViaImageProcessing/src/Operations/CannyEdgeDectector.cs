using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Canny edge detector with hysteresis between LowThreshold and HighThreshold.
    /// </summary>
    public class CannyEdgeDectector : BitmapOperation
    {
        public float HighThreshold;
        public float LowThreshold;

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            throw new NotImplementedException("stub");
        }
    }
}
