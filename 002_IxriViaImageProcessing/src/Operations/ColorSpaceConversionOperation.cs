using System;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Applies a 3x3 colour matrix to the three colour planes.
    /// </summary>
    public class ColorSpaceConversionOperation : BitmapOperation
    {
        public Matrix3x3f Trans;

        public static Matrix3x3f YCbCrTransform
        {
            get { throw new NotImplementedException("stub"); }
        }

        public override void Apply()
        {
            throw new NotImplementedException("stub");
        }
    }
}
