using System;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Edge-preserving smoothing by the domain transform, recursive filtering variant: each row and
    /// then each column is filtered by a first-order recursive filter whose feedback falls off with
    /// the distance in the transformed domain, 1 + SigmaS / SigmaR * (sum over the planes of the
    /// guide of |value step|), so the smoothing stops at edges. The guide is JointImage when set,
    /// else the image itself. NumIterations passes shrink the spatial sigma so that together they
    /// give SigmaS.
    /// </summary>
    public class DomainTransformFilterOperation : BitmapOperation
    {
        public double SigmaS = 60;
        public double SigmaR = 0.4;

        /// <summary>
        /// 0 gives the smoothed image; above 0 the image is sharpened by the detail that the
        /// smoothing removes: src + SharpenAmount * (src - smoothed).
        /// </summary>
        public double SharpenAmount;
        public int NumIterations = 3;

        /// <summary>
        /// Gamma of the values that are filtered (and of the result) in the linear domain. In the
        /// log domain the logarithms of the source values are filtered and Gamma is not used.
        /// </summary>
        public float Gamma = BitmapGammaLookup.DefaultMonitorGamma;
        public PlanarBitmap JointImage;
        public bool LogDomain;

        const float LogOffset = 1f / 1024;

        public override void Apply()
        {
            var src = GetSource();
            var image = ToDomain(src);
            var guide = JointImage == null ? image : ToDomain(JointImage);
            int w = image.Width, h = image.Height;

            // Distances in the transformed domain between each pixel and its left / upper neighbour.
            float ratio = (float)(SigmaS / SigmaR);
            var distH = new BitmapPlane(w, h);
            var distV = new BitmapPlane(w, h);
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    float sumH = 0, sumV = 0;
                    foreach (var plane in guide.Planes)
                    {
                        if (x > 0) sumH += Math.Abs(plane.Elements[y, x] - plane.Elements[y, x - 1]);
                        if (y > 0) sumV += Math.Abs(plane.Elements[y, x] - plane.Elements[y - 1, x]);
                    }
                    distH.Elements[y, x] = 1 + ratio * sumH;
                    distV.Elements[y, x] = 1 + ratio * sumV;
                }
            });

            BitmapPlane[] original = null;
            if (SharpenAmount > 0)
            {
                original = new BitmapPlane[image.PlaneCount];
                for (int i = 0; i < original.Length; i++) original[i] = new BitmapPlane(image[i]);
            }

            var weightH = new BitmapPlane(w, h);
            var weightV = new BitmapPlane(w, h);
            for (int i = 0; i < NumIterations; i++)
            {
                // Sigma of this pass: the passes' variances add up to SigmaS², the first the widest.
                double sigmaH = SigmaS * Math.Sqrt(3) * Math.Pow(2, NumIterations - (i + 1)) / Math.Sqrt(Math.Pow(4, NumIterations) - 1);
                float logA = (float)(-Math.Sqrt(2) / sigmaH);
                Parallel.For(0, h, y =>
                {
                    for (int x = 0; x < w; x++)
                    {
                        weightH.Elements[y, x] = (float)Math.Exp(logA * distH.Elements[y, x]);
                        weightV.Elements[y, x] = (float)Math.Exp(logA * distV.Elements[y, x]);
                    }
                });
                foreach (var plane in image.Planes)
                {
                    FilterRows(plane, weightH);
                    FilterColumns(plane, weightV);
                }
            }

            if (original != null)
            {
                float amount = (float)SharpenAmount;
                for (int i = 0; i < original.Length; i++)
                {
                    var smoothed = image[i];
                    Parallel.For(0, h, y =>
                    {
                        for (int x = 0; x < w; x++)
                            smoothed.Elements[y, x] = original[i].Elements[y, x] + amount * (original[i].Elements[y, x] - smoothed.Elements[y, x]);
                    });
                }
            }

            if (LogDomain)
                foreach (var plane in image.Planes)
                    plane.ProcessElementWise(v => (float)Math.Exp(v) - LogOffset);
            DstBitmap.TakeOver(image);
        }

        /// <summary>
        /// A working copy of the bitmap: its logarithms in the log domain, else its values at Gamma.
        /// </summary>
        PlanarBitmap ToDomain(PlanarBitmap bitmap)
        {
            var result = new PlanarBitmap(Gamma);
            new SetGammaOperation { SrcBitmap = bitmap, DstBitmap = result, NewGamma = LogDomain ? bitmap.Gamma : Gamma }.Apply();
            if (LogDomain)
                foreach (var plane in result.Planes)
                    plane.ProcessElementWise(v => (float)Math.Log(Math.Max(v, 0) + LogOffset));
            return result;
        }

        /// <summary>
        /// Recursive filter along each row, left to right and back; weight[x] couples pixel x with
        /// pixel x - 1.
        /// </summary>
        static unsafe void FilterRows(BitmapPlane plane, BitmapPlane weight)
        {
            int w = plane.Width;
            Parallel.For(0, plane.Height, y =>
            {
                fixed (float* e = &plane.Elements[y, 0])
                fixed (float* a = &weight.Elements[y, 0])
                {
                    for (int x = 1; x < w; x++)
                        e[x] += a[x] * (e[x - 1] - e[x]);
                    for (int x = w - 2; x >= 0; x--)
                        e[x] += a[x + 1] * (e[x + 1] - e[x]);
                }
            });
        }

        /// <summary>
        /// Recursive filter along each column, top to bottom and back; weight[y] couples row y with
        /// row y - 1. Runs over strips of columns, row by row, to read the memory in order.
        /// </summary>
        static unsafe void FilterColumns(BitmapPlane plane, BitmapPlane weight)
        {
            int w = plane.Width, h = plane.Height;
            const int strip = 64;
            Parallel.For(0, (w + strip - 1) / strip, s =>
            {
                int x0 = s * strip, x1 = Math.Min(x0 + strip, w);
                fixed (float* e = &plane.Elements[0, 0])
                fixed (float* a = &weight.Elements[0, 0])
                {
                    for (int y = 1; y < h; y++)
                        for (int i = y * w + x0, end = y * w + x1; i < end; i++)
                            e[i] += a[i] * (e[i - w] - e[i]);
                    for (int y = h - 2; y >= 0; y--)
                        for (int i = y * w + x0, end = y * w + x1; i < end; i++)
                            e[i] += a[i + w] * (e[i + w] - e[i]);
                }
            });
        }
    }
}
