using System;
using System.Collections.Generic;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing
{
    /// <summary>
    /// Generates filter kernels (Gauss, Sobel).
    /// </summary>
    public static class TextureGenerator
    {
        public static MatrixFloat CreateGaussTexture(int width, int height, double sigma)
        {
            throw new NotImplementedException("stub");
        }

        public static MatrixFloat CreateGaussTexture(int size, float sigma)
        {
            throw new NotImplementedException("stub");
        }

        public static IEnumerable<int> PolarityAt(int size, int index)
        {
            throw new NotImplementedException("stub");
        }

        public static MatrixFloat SobelOperatorVert()
        {
            throw new NotImplementedException("stub");
        }

        public static MatrixFloat SobelOperatorHorz()
        {
            throw new NotImplementedException("stub");
        }
    }
}
