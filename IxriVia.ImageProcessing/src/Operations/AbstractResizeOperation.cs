using System;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Base of the operations that change the image size to NewWidth x NewHeight.
    /// </summary>
    public abstract class AbstractResizeOperation : BitmapOperation
    {
        public int NewWidth;
        public int NewHeight;

        /// <summary>
        /// Gives the weights of the source pixels first, first + 1, ... for one output pixel whose
        /// centre lies at center in source pixel coordinates; scale is output size / source size.
        /// </summary>
        protected delegate float[] ResampleWeights(float center, float scale, out int first);

        /// <summary>
        /// Separable resampling of src into dst (newWidth x newHeight): rows first, then columns
        /// through a transposed plane. Pixels beyond the border repeat the edge pixel.
        /// </summary>
        protected static void Resample(BitmapPlane src, BitmapPlane dst, int newWidth, int newHeight, ResampleWeights weights)
        {
            BitmapPlane rows = new BitmapPlane(), columns = new BitmapPlane();
            ResampleRows(src, rows, newWidth, weights);
            rows.TransposeTo(columns);
            ResampleRows(columns, rows, newHeight, weights);
            rows.TransposeTo(dst);
        }

        private static void ResampleRows(BitmapPlane src, BitmapPlane dst, int newWidth, ResampleWeights weights)
        {
            dst.New(newWidth, src.Height);
            float scale = (float)newWidth / src.Width;
            var first = new int[newWidth];
            var weight = new float[newWidth][];
            // Output pixel centres map onto source pixel centres, e.g. doubling puts output pixel 0
            // at source x = -0.25.
            for (int x = 0; x < newWidth; x++)
                weight[x] = weights((x + 0.5f) / scale - 0.5f, scale, out first[x]);
            Parallel.For(0, src.Height, y =>
            {
                for (int x = 0; x < newWidth; x++)
                {
                    float sum = 0;
                    float[] w = weight[x];
                    for (int i = 0; i < w.Length; i++)
                        sum += w[i] * src[Math.Min(Math.Max(first[x] + i, 0), src.Width - 1), y];
                    dst[x, y] = sum;
                }
            });
        }

        /// <summary>
        /// Scales the weights to a sum of 1, so a flat image stays flat.
        /// </summary>
        protected static float[] Normalize(float[] weights)
        {
            float sum = 0;
            foreach (float w in weights) sum += w;
            for (int i = 0; i < weights.Length; i++) weights[i] /= sum;
            return weights;
        }
    }
}
