using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Mirrors a plane left to right.
    /// </summary>
    public static class MirrorOperation
    {
        public static void Apply(BitmapPlane src, BitmapPlane dst)
        {
            throw new NotImplementedException("stub");
        }
    }
}
