using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Mirrors a plane left to right.
    /// </summary>
    public static class MirrorOperation
    {
        /// <summary>
        /// Reads only from src while writing dst, so the two must be different planes. Output
        /// column 0 takes the last source column.
        /// </summary>
        public static void Apply(BitmapPlane src, BitmapPlane dst)
        {
            dst.New(src.Width, src.Height);
            int last = src.Width - 1;
            Parallel.For(0, src.Height, y =>
            {
                for (int x = 0; x <= last; x++) dst[x, y] = src[last - x, y];
            });
        }
    }
}
