using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Converts a colour image to its gray intensity, the luma of the first three planes with the
    /// Rec. 601 weights (the Y row of ColorSpaceConversionOperation.YCbCrTransform).
    /// </summary>
    public class ConvertToGrayscaleOperation : BitmapOperation
    {
        /// <summary>
        /// When set, the result has a single plane; otherwise every plane of the result holds the
        /// gray value.
        /// </summary>
        public bool FlattenPlanes;

        /// <summary>
        /// Returns the gray plane of the bitmap. A bitmap with fewer than three planes is already
        /// gray: its first plane is returned itself when canReturnSource is set, else a copy.
        /// </summary>
        public static unsafe BitmapPlane ConvertToGrayscale(PlanarBitmap bitmap, bool canReturnSource, BitmapPlanePool pool)
        {
            if (bitmap.PlaneCount < 3)
                return canReturnSource ? bitmap[0] : pool == null ? new BitmapPlane(bitmap[0]) : pool.Clone(bitmap[0]);

            var gray = pool == null ? new BitmapPlane(bitmap.Width, bitmap.Height) : pool.Get(bitmap[0]);
            int width = bitmap.Width;
            Parallel.For(0, bitmap.Height, y =>
            {
                fixed (float* r = &bitmap[0].Elements[y, 0])
                fixed (float* g = &bitmap[1].Elements[y, 0])
                fixed (float* b = &bitmap[2].Elements[y, 0])
                fixed (float* d = &gray.Elements[y, 0])
                {
                    for (int x = 0; x < width; x++)
                        d[x] = 0.299f * r[x] + 0.587f * g[x] + 0.114f * b[x];
                }
            });
            return gray;
        }

        public override void Apply()
        {
            // The gray plane is made before the destination is renewed, as it may be the source.
            var src = GetSource();
            float gamma = src.Gamma;
            int planeCount = FlattenPlanes ? 1 : src.PlaneCount;
            var gray = ConvertToGrayscale(src, false, null);
            DstBitmap.New(planeCount, gamma);
            for (int i = 0; i < planeCount; i++)
                DstBitmap[i] = i == 0 ? gray : new BitmapPlane(gray);
        }
    }
}
