namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// IIR filter extension overloads.
    /// </summary>
    public static class IIRFilterExtensionsEx
    {
        /// <summary>
        /// Highpass with no bias: the result has a mean of about zero, so the brightness of the
        /// plane is removed.
        /// </summary>
        public static void IIRHighpass(this BitmapPlane plane, float filterSize, float scale)
        {
            plane.IIRHighpass(filterSize, scale, 0);
        }
    }
}
