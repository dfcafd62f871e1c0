using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Flips a plane upside down.
    /// </summary>
    public static class FlipOperation
    {
        public static void Apply(BitmapPlane src, BitmapPlane dst)
        {
            throw new NotImplementedException("stub");
        }
    }
}
