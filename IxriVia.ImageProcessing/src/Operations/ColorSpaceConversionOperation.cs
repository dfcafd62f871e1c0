using System.Threading.Tasks;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Applies a 3x3 colour matrix to the first three planes of each pixel; further planes (alpha)
    /// are copied. Trans.Invert() gives the way back.
    /// </summary>
    public class ColorSpaceConversionOperation : BitmapOperation
    {
        public Matrix3x3f Trans = Matrix3x3f.Identity;

        /// <summary>
        /// RGB to YCbCr with the Rec. 601 luma weights. The chroma planes are centred on 0 (no
        /// offset), so the transform stays linear and invertible: white (1, 1, 1) gives (1, 0, 0).
        /// </summary>
        public static readonly Matrix3x3f YCbCrTransform = new Matrix3x3f
        {
            M11 = 0.299f, M12 = 0.587f, M13 = 0.114f,
            M21 = -0.168736f, M22 = -0.331264f, M23 = 0.5f,
            M31 = 0.5f, M32 = -0.418688f, M33 = -0.081312f
        };

        public override unsafe void Apply()
        {
            // With no source the destination is converted in place.
            var src = GetSource();
            if (DstBitmap != src) DstBitmap.Assign(src);
            var m = Trans;
            int width = DstBitmap.Width;
            Parallel.For(0, DstBitmap.Height, y =>
            {
                fixed (float* p0 = &DstBitmap[0].Elements[y, 0])
                fixed (float* p1 = &DstBitmap[1].Elements[y, 0])
                fixed (float* p2 = &DstBitmap[2].Elements[y, 0])
                {
                    for (int x = 0; x < width; x++)
                    {
                        float a = p0[x], b = p1[x], c = p2[x];
                        p0[x] = m.M11 * a + m.M12 * b + m.M13 * c;
                        p1[x] = m.M21 * a + m.M22 * b + m.M23 * c;
                        p2[x] = m.M31 * a + m.M32 * b + m.M33 * c;
                    }
                }
            });
        }
    }
}
