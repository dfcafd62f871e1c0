using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Resamples with a windowed filter function (Lanczos, sinc).
    /// </summary>
    public class ResizeLanczosOperation : AbstractResizeOperation
    {
        public Func<float, float> FilterFunc;
        public float FilterWindow;

        public static float Lanczos2(float x)
        {
            throw new NotImplementedException("stub");
        }

        public static float Lanczos3(float x)
        {
            throw new NotImplementedException("stub");
        }

        public static float Sinc(float x)
        {
            throw new NotImplementedException("stub");
        }

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            throw new NotImplementedException("stub");
        }
    }
}
