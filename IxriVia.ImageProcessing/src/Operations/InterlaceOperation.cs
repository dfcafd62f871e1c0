/*
 * Packs a planar bitmap into a single plane that is width times plane count wide, with each
 * pixel's plane values placed side by side.
 */
using System.Threading.Tasks;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing.Operations
{
    public static class InterlaceOperation
    {
        public static BitmapPlane InterlacePlanarBitmap(PlanarBitmap source)
        {
            var result = new BitmapPlane(source.Width * source.PlaneCount, source.Height);
            var planeCount = source.PlaneCount;
            Parallel.For(
                0, source.PlaneCount, iPlane =>
                    {
                        Parallel.For(
                            0, source.Height, y =>
                                {
                                    // Pixel i of plane p lands in column i * planeCount + p; with
                                    // 3 planes, pixel 2 of plane 1 goes to column 7.
                                    int x0 = iPlane, i = 0;
                                    for (; i < source.Width; i++, x0 += planeCount)
                                        result[x0, y] = source[iPlane][i, y];
                                });
                    });
            return result;
        }
    }
}
