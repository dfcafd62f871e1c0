using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Resamples with a windowed filter kernel, Lanczos 3 unless set otherwise. On reduction the
    /// kernel is stretched by the reduction factor, so it also low-passes.
    /// </summary>
    public class ResizeLanczosOperation : AbstractResizeOperation
    {
        /// <summary>
        /// Kernel as a function of the distance in (output-scaled) pixels.
        /// </summary>
        public Func<float, float> FilterFunc = Lanczos3;
        /// <summary>
        /// Half width of the kernel; the kernel is taken as zero beyond it.
        /// </summary>
        public float FilterWindow = 3f;

        public static float Sinc(float x)
        {
            if (x == 0) return 1;
            double px = Math.PI * x;
            return (float)(Math.Sin(px) / px);
        }

        public static float Lanczos2(float x)
        {
            return Math.Abs(x) < 2 ? Sinc(x) * Sinc(x / 2) : 0;
        }

        public static float Lanczos3(float x)
        {
            return Math.Abs(x) < 3 ? Sinc(x) * Sinc(x / 3) : 0;
        }

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            Resample(srcPlane, dstPlane, NewWidth, NewHeight, Weights);
        }

        private float[] Weights(float center, float scale, out int first)
        {
            float stretch = Math.Min(scale, 1f);
            float support = FilterWindow / stretch;
            first = (int)Math.Ceiling(center - support);
            var weights = new float[(int)Math.Floor(center + support) - first + 1];
            for (int i = 0; i < weights.Length; i++)
                weights[i] = FilterFunc((first + i - center) * stretch);
            return Normalize(weights);
        }
    }
}
