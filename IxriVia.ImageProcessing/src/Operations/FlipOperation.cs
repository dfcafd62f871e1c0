/*
 * Copies each source row into the mirrored row of the destination, which is first renewed to the
 * source's size.
 */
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
            dst.New(src.Width, src.Height);
            // Row y takes source row Height - 1 - y; with height 4, destination row 0 gets source
            // row 3.
            for (int y = 0; y < src.Height; y++)
                Array.Copy(src.Elements, (src.Height - 1 - y) * src.Width, dst.Elements, y * src.Width, src.Width);
        }
    }
}
