using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Adjusts hue, saturation and intensity per tone (hue range).
    /// </summary>
    public class ColorToneAdjustOperation : BitmapOperation
    {
        public class ToneAdjustment
        {
            public float ToneHue;
            public float AdjustHue;
            public float AdjustSaturation;
            public float AdjustIntensity;
        }

        public ToneAdjustment[] ToneAdjustments;

        public static void ColorTransformHSI2RGB(float h, float s, float i, out float r, out float g, out float b)
        {
            throw new NotImplementedException("stub");
        }

        public static void ColorTransformRGB2HSI(float r, float g, float b, ref float h, ref float s, ref float i)
        {
            throw new NotImplementedException("stub");
        }

        public override void Apply()
        {
            throw new NotImplementedException("stub");
        }
    }
}
