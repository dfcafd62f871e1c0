/*
 * Recolours 32-bit pixels in place through a 256-entry byte table, treating each int of
 * LinearBitmap32.Map as four bytes. The Set methods fill the table from a curve, and Apply
 * rewrites pixels through it. The table starts all zero, so applying it before any Set call turns
 * the affected bytes to 0.
 */
using System;
using IxriVia.Mathematics;

namespace IxriVia.ImageProcessing {
    public class ColorMapper8 {
        private byte[] Map = new byte[256];

        /// <summary>
        /// Maps the first three bytes of every pixel and steps over the fourth.
        /// </summary>
        public unsafe void Apply(LinearBitmap32 image) {
            fixed(int* pArgb = image.Map)
                for (int y = 0; y < image.Height; y++) {
                    byte* p = (byte*)&pArgb[y*image.Width];
                    for (int x = 0; x < image.Width; x++) {
                        *p = Map[*p];
                        p++;
                        *p = Map[*p];
                        p++;
                        *p = Map[*p];
                        p += 2;
                    }
                }
        }

        public void Apply(LinearBitmap32 image, int plane) {
            Apply(image, new ROI(0, image.Width-1, 0, image.Height-1), plane);
        }
        /// <summary>
        /// plane picks byte 0..3 within each pixel, and the ROI bounds are inclusive on both axes.
        /// </summary>
        public unsafe void Apply(LinearBitmap32 image, ROI roi, int plane) {
            fixed (int* pArgb = image.Map)
                for (int y = roi.Top; y <= roi.Bottom; y++) {
                    byte* p = (byte*)&pArgb[y*image.Width];
                    p += plane;
                    for (int x = roi.Left; x <= roi.Right; x++) p[x*4] = Map[p[x*4]];
                }
        }

        public void SetFunc(Func<int, float> mapping) {
            // Adding 0.5 before the clamp and the byte cast rounds to the nearest level.
            for (int i = 0; i < 256; i++) Map[i] = (byte)RealMath.EnsureRange(mapping(i)+0.5f, 0, 255);
        }

        public void SetMidtone(float Value, int Point) {
            for (int i = 0; i < Point; i++) Map[i] = (byte)RealMath.EnsureRange(RealMath.Interpolate(0, Value, i / (float)Point)+0.5f, 0, 255);
            for (int i = Point; i < 256; i++) Map[i] = (byte)RealMath.EnsureRange(RealMath.Interpolate(Value, 255, i, Point, 255)+0.5f, 0, 255);
        }

        public void SetGamma(float gamma) {
            double inv = 1d/gamma;
            // With gamma 2, level 64 maps to 128, brightening midtones.
            SetFunc(i => (float)Math.Pow(i / 255.0, inv) * 255);
        }

        public void SetContrast(float contrast) {
            SetFunc(i => {
                // With contrast 2, level 64 maps to 32 and level 192 maps to 224.
                if (i <= 128) return RealMath.Pow(i / 128f, contrast) * 128;
                else          return 255 - RealMath.Pow((255 - i) / 128f, contrast) * 128;
            });
        }

        public void SetThreshold(int t) { SetFunc(i => (i > t) ? 255 : 0); }
    }
}
