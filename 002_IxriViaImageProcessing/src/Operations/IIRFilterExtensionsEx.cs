using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// IIR filter extension overloads.
    /// </summary>
    public static class IIRFilterExtensionsEx
    {
        public static void IIRHighpass(this BitmapPlane plane, float filterSize, float scale)
        {
            throw new NotImplementedException("stub");
        }
    }
}
