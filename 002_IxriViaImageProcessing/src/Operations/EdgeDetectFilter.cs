using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Edge detection filter on a plane.
    /// </summary>
    public class EdgeDetectFilter
    {
        public float FilterSize;
        public float Scale;

        public void Apply(BitmapPlane src, BitmapPlane dst)
        {
            throw new NotImplementedException("stub");
        }

        public static BitmapPlane CreateEdgeMap(BitmapPlane horzGradient, BitmapPlane vertGradient)
        {
            throw new NotImplementedException("stub");
        }
    }
}
