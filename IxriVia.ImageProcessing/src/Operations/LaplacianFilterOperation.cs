using System;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Edge-preserving local Laplacian pyramid filter for detail enhancement or smoothing and tone
    /// mapping. Around each value g the intensity is remapped: a difference d from g up to Threshold
    /// (sigma_r) counts as detail and becomes Threshold * (|d| / Threshold)^Alpha, a larger one counts
    /// as an edge and becomes Threshold + Beta * (|d| - Threshold). Each Laplacian coefficient of the
    /// result is that of the image remapped around the pixel's own Gaussian pyramid value; this is
    /// computed the fast way, with the pyramids of a handful of sampled values g interpolated.
    /// Colour images are filtered on their gray intensity and each colour plane gets its change
    /// (in the log domain as a factor, which keeps the ratios between the planes).
    /// </summary>
    public class LaplacianFilterOperation : BitmapOperation
    {
        public Action<float> ProgressCallback;

        /// <summary>
        /// Runs the pyramid filter on a coarser level of at most PreviewSize pixels; the finer levels
        /// keep the source detail.
        /// </summary>
        public bool Preview;
        public float Threshold = 0.2f;
        public float Alpha = 1;
        public float Beta = 1;

        /// <summary>
        /// When not NaN, the result is stretched to 0..1 between the lowest and highest of its planes
        /// after an IIR smoothing of this size, which clips the outliers (0: no smoothing).
        /// </summary>
        public float OutlierReductionFilterSize = float.NaN;

        /// <summary>
        /// The band of pyramid levels that is filtered, level 0 being the finest; other levels keep
        /// the source's coefficients.
        /// </summary>
        public int MinLevel;
        public int MaxLevel = int.MaxValue;
        public bool LogDomain;

        const int PreviewSize = 512;
        const int MaxSamples = 16;
        const float LogOffset = 1f / 1024;

        /// <summary>
        /// Number of Gaussian pyramid levels of the plane, halving (rounded up) down to one pixel;
        /// the last is the residual, the others give the Laplacian levels.
        /// </summary>
        public static int GetMaxLevels(BitmapPlane plane)
        {
            int levels = 1;
            for (int size = Math.Max(plane.Width, plane.Height); size > 1; size = (size + 1) / 2) levels++;
            return levels;
        }

        public override void Apply()
        {
            var src = GetSource();
            int colorPlanes = Math.Min(src.PlaneCount, 3);
            var intensity = ConvertToGrayscaleOperation.ConvertToGrayscale(src, false, null);
            if (LogDomain) intensity.ProcessElementWise(v => (float)Math.Log(Math.Max(v, 0) + LogOffset));
            var filtered = Filter(intensity);

            // Each colour plane gets the intensity's change: added, or in the log domain as a factor.
            var result = new BitmapPlane[src.PlaneCount];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = new BitmapPlane(src[i]);
                if (i < colorPlanes)
                {
                    var plane = result[i];
                    Parallel.For(0, plane.Height, y =>
                    {
                        for (int x = 0; x < plane.Width; x++)
                        {
                            float change = filtered.Elements[y, x] - intensity.Elements[y, x];
                            plane.Elements[y, x] = LogDomain ? plane.Elements[y, x] * (float)Math.Exp(change) : plane.Elements[y, x] + change;
                        }
                    });
                }
            }

            if (!float.IsNaN(OutlierReductionFilterSize))
            {
                var minPlane = new BitmapPlane(result[0]);
                var maxPlane = new BitmapPlane(result[0]);
                for (int i = 1; i < colorPlanes; i++)
                {
                    minPlane.Min(result[i]);
                    maxPlane.Max(result[i]);
                }
                if (OutlierReductionFilterSize > 0)
                {
                    minPlane.IIRSmooth(OutlierReductionFilterSize);
                    maxPlane.IIRSmooth(OutlierReductionFilterSize);
                }
                float min = minPlane.Min(), range = maxPlane.Max() - min;
                if (range > 0)
                    for (int i = 0; i < colorPlanes; i++)
                    {
                        result[i].Add(-min);
                        result[i].Mult(1 / range);
                    }
            }

            DstBitmap.New(result.Length, src.Gamma);
            for (int i = 0; i < result.Length; i++) DstBitmap[i] = result[i];
        }

        unsafe BitmapPlane Remap(BitmapPlane plane, float g, float sigma)
        {
            var result = new BitmapPlane(plane.Width, plane.Height);
            float alpha = Alpha, beta = Beta;
            Parallel.For(0, plane.Height, y =>
            {
                fixed (float* s = &plane.Elements[y, 0])
                fixed (float* d = &result.Elements[y, 0])
                {
                    for (int x = 0; x < plane.Width; x++)
                    {
                        float diff = s[x] - g, ad = Math.Abs(diff);
                        float r = ad <= sigma ? (alpha == 1 ? ad : sigma * (float)Math.Pow(ad / sigma, alpha)) : sigma + beta * (ad - sigma);
                        d[x] = diff < 0 ? g - r : g + r;
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Adds the Laplacian coefficients (current - expanded) of the image remapped around g,
        /// weighted by how close each pixel's Gaussian value is to g (hat of width step).
        /// </summary>
        static unsafe void Accumulate(BitmapPlane laplace, BitmapPlane gauss, BitmapPlane current, BitmapPlane expanded, float g, float step)
        {
            Parallel.For(0, laplace.Height, y =>
            {
                fixed (float* acc = &laplace.Elements[y, 0])
                fixed (float* gl = &gauss.Elements[y, 0])
                fixed (float* c = &current.Elements[y, 0])
                fixed (float* e = &expanded.Elements[y, 0])
                {
                    for (int x = 0; x < laplace.Width; x++)
                    {
                        float weight = 1 - Math.Abs(gl[x] - g) / step;
                        if (weight > 0) acc[x] += weight * (c[x] - e[x]);
                    }
                }
            });
        }

        BitmapPlane Filter(BitmapPlane input)
        {
            int levels = GetMaxLevels(input), top = levels - 1;
            var gauss = new BitmapPlane[levels];
            gauss[0] = input;
            for (int l = 1; l < levels; l++) gauss[l] = Reduce(gauss[l - 1]);

            int start = 0;
            if (Preview)
                while (start < top && Math.Max(gauss[start].Width, gauss[start].Height) > PreviewSize) start++;
            int minLevel = Math.Max(MinLevel, start), maxLevel = Math.Min(MaxLevel, top - 1);

            // Laplacian levels of the result; outside the band they are the source's own.
            var laplace = new BitmapPlane[top];
            for (int l = 0; l < top; l++)
            {
                if (l >= minLevel && l <= maxLevel) laplace[l] = new BitmapPlane(gauss[l].Width, gauss[l].Height);
                else
                {
                    laplace[l] = new BitmapPlane(gauss[l]);
                    laplace[l].Subtract(Expand(gauss[l + 1], gauss[l].Width, gauss[l].Height));
                }
            }

            if (minLevel <= maxLevel)
            {
                // Samples spaced about Threshold apart over the value range; each pixel's coefficient
                // is the mix of the two samples around its Gaussian value (hat weights).
                float sigma = Math.Max(Threshold, 0), lo, hi;
                gauss[start].MinMax(out lo, out hi);
                int samples = sigma > 0 ? Math.Min(Math.Max((int)Math.Ceiling((hi - lo) / sigma) + 1, 2), MaxSamples) : MaxSamples;
                float step = hi > lo ? (hi - lo) / (samples - 1) : 1;
                for (int j = 0; j < samples; j++)
                {
                    float g = lo + j * step;
                    var current = Remap(gauss[start], g, sigma);
                    for (int l = start; l <= maxLevel; l++)
                    {
                        var next = Reduce(current);
                        if (l >= minLevel)
                        {
                            Accumulate(laplace[l], gauss[l], current, Expand(next, current.Width, current.Height), g, step);
                        }
                        current = next;
                    }
                    ProgressCallback?.Invoke(100f * (j + 1) / (samples + 1));
                }
            }

            var result = gauss[top];
            for (int l = top - 1; l >= 0; l--)
            {
                result = Expand(result, gauss[l].Width, gauss[l].Height);
                result.Add(laplace[l]);
            }
            return result;
        }

        /// <summary>
        /// Next pyramid level: [1 4 6 4 1] / 16 smoothing both ways, every second pixel, size halved
        /// and rounded up. Pixels outside the plane repeat the border.
        /// </summary>
        static unsafe BitmapPlane Reduce(BitmapPlane src)
        {
            int w = src.Width, h = src.Height, w2 = (w + 1) / 2, h2 = (h + 1) / 2;
            var rows = new BitmapPlane(w2, h);
            Parallel.For(0, h, y =>
            {
                fixed (float* s = &src.Elements[y, 0])
                fixed (float* d = &rows.Elements[y, 0])
                {
                    for (int x = 0, c = 0; x < w2; x++, c += 2)
                        d[x] = (s[Math.Max(c - 2, 0)] + 4 * s[Math.Max(c - 1, 0)] + 6 * s[c] + 4 * s[Math.Min(c + 1, w - 1)] + s[Math.Min(c + 2, w - 1)]) / 16;
                }
            });
            var dst = new BitmapPlane(w2, h2);
            Parallel.For(0, h2, y =>
            {
                int c = 2 * y;
                fixed (float* m2 = &rows.Elements[Math.Max(c - 2, 0), 0])
                fixed (float* m1 = &rows.Elements[Math.Max(c - 1, 0), 0])
                fixed (float* c0 = &rows.Elements[c, 0])
                fixed (float* p1 = &rows.Elements[Math.Min(c + 1, h - 1), 0])
                fixed (float* p2 = &rows.Elements[Math.Min(c + 2, h - 1), 0])
                fixed (float* d = &dst.Elements[y, 0])
                {
                    for (int x = 0; x < w2; x++)
                        d[x] = (m2[x] + 4 * m1[x] + 6 * c0[x] + 4 * p1[x] + p2[x]) / 16;
                }
            });
            return dst;
        }

        /// <summary>
        /// Upsamples a pyramid level to width x height: even pixels get (1 6 1) / 8 of the pixels
        /// around their source pixel, odd ones the mean of the two source pixels they lie between.
        /// </summary>
        static unsafe BitmapPlane Expand(BitmapPlane src, int width, int height)
        {
            int ws = src.Width, hs = src.Height;
            var rows = new BitmapPlane(width, hs);
            Parallel.For(0, hs, y =>
            {
                fixed (float* s = &src.Elements[y, 0])
                fixed (float* d = &rows.Elements[y, 0])
                {
                    for (int x = 0; x < width; x++)
                    {
                        int m = x >> 1, next = Math.Min(m + 1, ws - 1);
                        d[x] = (x & 1) == 0 ? (s[Math.Max(m - 1, 0)] + 6 * s[m] + s[next]) / 8 : (s[m] + s[next]) / 2;
                    }
                }
            });
            var dst = new BitmapPlane(width, height);
            Parallel.For(0, height, y =>
            {
                int m = y >> 1;
                fixed (float* prev = &rows.Elements[Math.Max(m - 1, 0), 0])
                fixed (float* cur = &rows.Elements[m, 0])
                fixed (float* next = &rows.Elements[Math.Min(m + 1, hs - 1), 0])
                fixed (float* d = &dst.Elements[y, 0])
                {
                    for (int x = 0; x < width; x++)
                        d[x] = (y & 1) == 0 ? (prev[x] + 6 * cur[x] + next[x]) / 8 : (cur[x] + next[x]) / 2;
                }
            });
            return dst;
        }
    }
}
