using IxriVia.Data.Sorting;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    static class FilterExtensions
    {
        public static void MedianFilter(this PlanarBitmap bitmap, int filterSize)
        {
            // Only DstBitmap is set, so the base Apply takes the bitmap as its own source.
            new MedianFilterOperation { DstBitmap = bitmap, FilterSize = filterSize }.Apply();
        }
    }

    /// <summary>
    /// Filters image pixels by taking the median pixel value in the neighborhood.
    /// This filter preserves detail despite large filter sizes.
    /// </summary>
    public class MedianFilterOperation : BitmapOperation
    {
        /// <summary>
        /// Determines the filter size. 
        /// </summary>
        public int FilterSize = 3;

        /// <summary>
        /// Determines the median in the neighborhood.
        /// </summary>
        /// <param name="SrcPlane"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="neighborhood"></param>
        public unsafe float LocalMedian(BitmapPlane SrcPlane, int x, int y, float* neighborhood)
        {
            // halfSize and tail differ for even sizes. FilterSize 3 gives the window x-1..x+1, and
            // FilterSize 4 gives x-2..x+1, four samples either way.
            int halfSize = FilterSize / 2;
            int tail = (FilterSize - 1) / 2;

            // The window is clamped at the borders, so edge pixels use fewer samples. ni counts
            // what was actually gathered.
            int x0 = x - halfSize; if (x0 < 0) x0 = 0;
            int x1 = x + tail; if (x1 >= SrcPlane.Width) x1 = SrcPlane.Width - 1;

            int y0 = y - halfSize; if (y0 < 0) y0 = 0;
            int y1 = y + tail; if (y1 >= SrcPlane.Height) y1 = SrcPlane.Height - 1;

            // Gather samples
            int ni = 0;
            for (int yi = y0; yi <= y1; ++yi)
            {
                for (int xi = x0; xi <= x1; ++xi)
                {
                    // neighborhood must hold at least FilterSize*FilterSize floats.
                    neighborhood[ni] = SrcPlane[xi, yi];
                    ++ni;
                }
            }
            // Arguments are the last valid index and the 1-based middle rank. A full 3x3 window gives
            // ni=9, last index 8, rank 5.
            return SortUtils.QuickSelect(neighborhood, ni - 1, (ni + 1) / 2);       // We only need the median, no other elements.    
        }

        public static void Apply(BitmapPlane srcPlane, BitmapPlane dstPlane, int filterSize)
        {
            var op = new MedianFilterOperation { FilterSize = filterSize };
            op.ApplyToPlane(srcPlane, dstPlane);
        }

        public static void Apply(BitmapPlane plane, int filterSize)
        {
            // The source is a new BitmapPlane built from plane, so reads come from it while
            // results are written into plane.
            Apply(new BitmapPlane(plane), plane, filterSize);
        }

        public void Apply(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            ApplyToPlane(srcPlane, dstPlane);
        }

        protected override unsafe void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            dstPlane.New(srcPlane.Width, srcPlane.Height);
            Parallel.For(0, srcPlane.Height, y =>
            {
                // One sample buffer per row task.
                float* neighborhood = stackalloc float[FilterSize * FilterSize];
                for (int x = 0; x < srcPlane.Width; x++)
                    dstPlane[x, y] = LocalMedian(srcPlane, x, y, neighborhood);
            });
        }
    }
}
