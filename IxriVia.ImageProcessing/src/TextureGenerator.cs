using System;
using System.Collections.Generic;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing
{
    /// <summary>
    /// Filter kernels as MatrixFloat, indexed [row, column] like a BitmapPlane's elements.
    /// </summary>
    public static class TextureGenerator
    {
        /// <summary>
        /// width x height samples of exp(-d²/2σ²) around the centre, with 1 at the centre; not
        /// normalised.
        /// </summary>
        public static MatrixFloat CreateGaussTexture(int width, int height, double sigma)
        {
            var result = new MatrixFloat(height, width);
            double centerX = (width - 1) / 2.0, centerY = (height - 1) / 2.0;
            for (int r = 0; r < height; r++)
                for (int c = 0; c < width; c++)
                {
                    double d2 = (c - centerX) * (c - centerX) + (r - centerY) * (r - centerY);
                    // Sigma 0 leaves only the centre.
                    result[r, c] = d2 == 0 ? 1 : (float)Math.Exp(-d2 / (2 * sigma * sigma));
                }
            return result;
        }

        public static MatrixFloat CreateGaussTexture(int size, float sigma)
        {
            return CreateGaussTexture(size, size, sigma);
        }

        /// <summary>
        /// The column offsets from the centre that lie inside the circle of diameter size on
        /// kernel row index (0..size-1), so a square kernel is used as a disc.
        /// </summary>
        public static IEnumerable<int> DiscRowOffsets(int size, int index)
        {
            int half = size / 2;
            int dy = index - half;
            int extent = (int)Math.Sqrt(Math.Max(0, (half + 0.5) * (half + 0.5) - dy * dy));
            for (int j = -Math.Min(extent, half); j <= Math.Min(extent, half); j++)
                yield return j;
        }

        /// <summary>
        /// Sobel kernel for the vertical gradient: the row below minus the row above.
        /// </summary>
        public static MatrixFloat SobelOperatorVert()
        {
            return new MatrixFloat(new float[,] { { -1, -2, -1 }, { 0, 0, 0 }, { 1, 2, 1 } });
        }

        /// <summary>
        /// Sobel kernel for the horizontal gradient: the right column minus the left column.
        /// </summary>
        public static MatrixFloat SobelOperatorHorz()
        {
            return new MatrixFloat(new float[,] { { -1, 0, 1 }, { -2, 0, 2 }, { -1, 0, 1 } });
        }
    }
}
