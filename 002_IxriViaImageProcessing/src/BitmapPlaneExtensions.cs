using System;

namespace IxriVia.ImageProcessing
{
    public static class BitmapPlaneExtensions
    {
        public static float GetPixelInterpolate(this BitmapPlane plane, float x, float y)
        {
            throw new NotImplementedException("stub");
        }

        public static float Min(this BitmapPlane plane, ROI roi)
        {
            throw new NotImplementedException("stub");
        }

        public static float Max(this BitmapPlane plane, ROI roi)
        {
            throw new NotImplementedException("stub");
        }
    }
}
