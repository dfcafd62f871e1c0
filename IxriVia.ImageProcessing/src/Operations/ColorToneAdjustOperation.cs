using System;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Adjusts hue, saturation and intensity per colour tone in HSI space. Each tone has a base
    /// hue; a pixel takes the adjustments of the two tones whose base hues enclose its hue,
    /// interpolated linearly between them. Planes past the third are copied unchanged.
    /// </summary>
    public class ColorToneAdjustOperation : BitmapFlexOperation
    {
        /// <summary>
        /// Hues are in 0..1 (0 red, 1/3 green, 2/3 blue). AdjustHue is added to the hue,
        /// AdjustSaturation and AdjustIntensity multiply saturation and intensity.
        /// </summary>
        public struct ToneAdjustment
        {
            public float ToneHue;
            public float AdjustHue;
            public float AdjustSaturation;
            public float AdjustIntensity;
        }

        /// <summary>
        /// Reds, yellows, greens, cyans, blues and magentas, sorted by ToneHue, with no adjustment.
        /// </summary>
        public ToneAdjustment[] ToneAdjustments = new ToneAdjustment[]
        {
            new ToneAdjustment { ToneHue = 0f / 6, AdjustSaturation = 1, AdjustIntensity = 1 },
            new ToneAdjustment { ToneHue = 1f / 6, AdjustSaturation = 1, AdjustIntensity = 1 },
            new ToneAdjustment { ToneHue = 2f / 6, AdjustSaturation = 1, AdjustIntensity = 1 },
            new ToneAdjustment { ToneHue = 3f / 6, AdjustSaturation = 1, AdjustIntensity = 1 },
            new ToneAdjustment { ToneHue = 4f / 6, AdjustSaturation = 1, AdjustIntensity = 1 },
            new ToneAdjustment { ToneHue = 5f / 6, AdjustSaturation = 1, AdjustIntensity = 1 }
        };

        public override void Apply()
        {
            var src = GetSource();
            if (DstBitmap != src)
            {
                DstBitmap.New(src.Width, src.Height, src.PlaneCount, src.Gamma);
                for (int p = 3; p < src.PlaneCount; p++) DstBitmap[p].Assign(src[p]);
            }
            var tones = ToneAdjustments;
            Parallel.For(0, src.Height, (y) =>
            {
                BitmapPlane sr = src[0], sg = src[1], sb = src[2];
                BitmapPlane dr = DstBitmap[0], dg = DstBitmap[1], db = DstBitmap[2];
                for (int x = 0; x < src.Width; x++)
                {
                    float h = 0, s = 0, i = 0;
                    ColorTransformRGB2HSI(sr[x, y], sg[x, y], sb[x, y], ref h, ref s, ref i);

                    // k is the last tone at or below h; before the first tone it wraps to the last.
                    int k = tones.Length - 1;
                    for (int j = 0; j < tones.Length; j++)
                    {
                        if (tones[j].ToneHue <= h) k = j;
                    }
                    var t0 = tones[k];
                    var t1 = tones[(k + 1) % tones.Length];
                    float span = t1.ToneHue - t0.ToneHue;
                    if (span <= 0) span += 1;
                    float t = h - t0.ToneHue;
                    if (t < 0) t += 1;
                    t /= span;

                    float adjustHue = t0.AdjustHue + (t1.AdjustHue - t0.AdjustHue) * t;
                    float adjustSaturation = t0.AdjustSaturation + (t1.AdjustSaturation - t0.AdjustSaturation) * t;
                    float adjustIntensity = t0.AdjustIntensity + (t1.AdjustIntensity - t0.AdjustIntensity) * t;

                    // Grey has no hue, so the intensity change fades out with the saturation, as
                    // the hue and saturation changes do by themselves.
                    i *= 1 + (adjustIntensity - 1) * s;
                    s = Math.Min(1, s * adjustSaturation);
                    float r, g, b;
                    ColorTransformHSI2RGB(h + adjustHue, s, i, out r, out g, out b);
                    dr[x, y] = r;
                    dg[x, y] = g;
                    db[x, y] = b;
                }
            });
        }

        /// <summary>
        /// HSI to RGB (hexagonal sectors of 120°). The hue wraps into 0..1; the result is clipped to
        /// 0..1, as high saturations at mid intensity lie outside the RGB cube.
        /// </summary>
        public static void ColorTransformHSI2RGB(float h, float s, float i, out float r, out float g, out float b)
        {
            h -= (float)Math.Floor(h);
            var angle = h * 2 * Math.PI;
            var sector = (int)(h * 3) % 3;
            angle -= sector * 2 * Math.PI / 3;
            var low = i * (1 - s);
            var high = (float)(i * (1 + s * Math.Cos(angle) / Math.Cos(Math.PI / 3 - angle)));
            var rest = 3 * i - (low + high);
            if (sector == 0)
            {
                r = high; g = rest; b = low;
            }
            else if (sector == 1)
            {
                r = low; g = high; b = rest;
            }
            else
            {
                r = rest; g = low; b = high;
            }
            r = Math.Max(0, Math.Min(1, r));
            g = Math.Max(0, Math.Min(1, g));
            b = Math.Max(0, Math.Min(1, b));
        }

        /// <summary>
        /// RGB to HSI: hue 0..1 (0 for grey), saturation 1 - min/intensity, intensity the mean of
        /// r, g and b.
        /// </summary>
        public static void ColorTransformRGB2HSI(float r, float g, float b, ref float h, ref float s, ref float i)
        {
            i = (r + g + b) / 3;
            s = i > 0 ? 1 - Math.Min(r, Math.Min(g, b)) / i : 0;
            var den = Math.Sqrt((r - g) * (r - g) + (r - b) * (g - b));
            if (den > 0)
            {
                var cos = Math.Max(-1, Math.Min(1, 0.5 * ((r - g) + (r - b)) / den));
                h = (float)(Math.Acos(cos) / (2 * Math.PI));
                if (b > g) h = 1 - h;
            }
            else
            {
                h = 0;
            }
        }
    }
}
