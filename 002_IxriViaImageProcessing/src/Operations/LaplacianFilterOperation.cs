using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Edge-preserving local Laplacian pyramid filter.
    /// </summary>
    public class LaplacianFilterOperation : BitmapOperation
    {
        public Action<float> ProgressCallback;
        public bool Preview;
        public float Threshold;
        public float Alpha;
        public float Beta;
        public float OutlierReductionFilterSize;
        public int MinLevel;
        public int MaxLevel;
        public bool LogDomain;

        public static int GetMaxLevels(BitmapPlane plane)
        {
            throw new NotImplementedException("stub");
        }

        public override void Apply()
        {
            throw new NotImplementedException("stub");
        }
    }
}
