/*
 * Builds gamma lookup tables that convert between stored pixel levels and floats in 0..1. Each
 * entry is the normalized index raised to 1/gamma.
 */
using System;
using IxriVia.Mathematics;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing {
    public class BitmapGammaLookup {
        public const float DefaultMonitorGamma = 2.2f;
        public const int FloatGammaLUTMax = 100000;

        public static float[] CreateGammaLookupByteToFloat(float gamma) { return CreateGammaLookupRangeToFloat(gamma, 0x100); }
        public static float[] CreateGammaLookupRangeToFloat(float gamma, int range) {
            float[] gammaLUT = new float[range];
            gamma = 1f / gamma;
            float i_nDenominator = 1f/(range-1);
            // Entry i is (i/(range-1))^(1/gamma), so entry 0 is 0 and the last entry is 1. With
            // range 256 and gamma 2.2, entry 128 is about 0.73.
            for (int i = 0; i < range; i++) gammaLUT[i] = RealMath.Pow(i*i_nDenominator, gamma);
            return gammaLUT;
        }

        public static byte[] CreateGammaLookupFloatToByte(float gamma) {
            byte[] gammaLUT = new byte[FloatGammaLUTMax+1];
            gamma = 1f / gamma;
            // Index i stands for the float i/100001, so GetPixels can scale a value by 100000 and
            // look the result up directly.
            Parallel.For(0, FloatGammaLUTMax+1, i => gammaLUT[i] = (byte)Math.Round(RealMath.Pow(i / (float)(FloatGammaLUTMax+1), gamma) * 255f));
            return gammaLUT;
        }
    }
}
