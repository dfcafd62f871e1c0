using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Edge-preserving domain transform filter.
    /// </summary>
    public class DomainTransformFilterOperation : BitmapOperation
    {
        public double SigmaS;
        public double SigmaR;
        public double SharpenAmount;
        public int NumIterations;
        public float Gamma;
        public PlanarBitmap JointImage;
        public bool LogDomain;

        public override void Apply()
        {
            throw new NotImplementedException("stub");
        }
    }
}
