/*
 * Sharpens an image by adding a single grayscale detail plane to every colour plane. The detail is
 * a lightly smoothed copy of the gray image (NoiseReductionFilterSize) minus a more strongly
 * smoothed copy (FilterSize), then scaled and optionally quantised by Threshold. When
 * MinMaxLimitFilterSize is a number, each result is clamped to the plane's local minimum and
 * maximum, widened by MinMaxExtendValue. Planes are taken from Pool and returned to it when a pool
 * is set.
 */
using System.Threading.Tasks;
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing.Operations
{
    public class IIRSharpenOperation : InPlaceBitmapOperation
    {
        public BitmapPlanePool Pool;
        public float FilterStrength = 1, FilterSize = 1, NoiseReductionFilterSize, MinMaxLimitFilterSize = float.NaN;
        public float MinMaxExtendValue, Threshold;

        public unsafe override void Apply()
        {
            var srcBitmap = GetSource();
            var grayPlane = srcBitmap.ToGrayscalePlane(false, Pool);
            // This is a separate copy because both smoothings work in place on their own plane.
            BitmapPlane highFreqLimited = Pool == null ? new BitmapPlane(grayPlane) : Pool.Clone(grayPlane);
            IIRSmoothOperation.Apply(highFreqLimited, NoiseReductionFilterSize);
            IIRSmoothOperation.Apply(grayPlane, FilterSize);
            // Strength 1 with FilterSize 1 gives 1 * 2 / 1 = 2; with FilterSize 2 the scale is 3 /
            // 4 = 0.75.
            var scale = FilterStrength * (1 + FilterSize) / (FilterSize * FilterSize);
            Parallel.For(0, grayPlane.Height, y =>
            {
                fixed (float* grayRowPtr = &grayPlane.Elements[y, 0])
                fixed (float* limitedRowPtr = &highFreqLimited.Elements[y, 0])
                    for (int x = 0; x < grayPlane.Width; x++)
                        grayRowPtr[x] = (limitedRowPtr[x] - grayRowPtr[x]) * scale;
            });
            if (highFreqLimited != grayPlane)
                Pool?.Put(highFreqLimited);
            ApplyNoiseThreshold(grayPlane);
            // When the output is a separate bitmap, the source is copied into it first, so the
            // detail is added to that copy.
            if (DstBitmap != srcBitmap)
            {
                if (Pool != null)
                    DstBitmap.New(srcBitmap.Width, srcBitmap.Height, srcBitmap.PlaneCount, srcBitmap.Gamma, Pool);
                DstBitmap.Assign(srcBitmap);
            }
            // The default, NaN, turns the min/max limit off.
            if (float.IsNaN(MinMaxLimitFilterSize))
            {
                Parallel.For(0, DstBitmap.PlaneCount, p =>
                    {
                        DstBitmap[p].Add(grayPlane);
                    });
            }
            else
            {
                Parallel.For(0, DstBitmap.PlaneCount, p =>
                {
                    // Min and max are taken from the plane before the detail is added, so the
                    // limit follows the unsharpened local range.
                    BitmapPlane minPlane = Pool == null ? new BitmapPlane(DstBitmap[p]) : Pool.Clone(DstBitmap[p]);
                    IIRMinMaxOperation.MinFilter(minPlane, MinMaxLimitFilterSize);
                    BitmapPlane maxPlane = Pool == null ? new BitmapPlane(DstBitmap[p]) : Pool.Clone(DstBitmap[p]);
                    IIRMinMaxOperation.MaxFilter(maxPlane, MinMaxLimitFilterSize);
                    Parallel.For(0, grayPlane.Height, y =>
                    {
                        fixed (float* dstRowPtr = &DstBitmap[p].Elements[y, 0])
                        fixed (float* detailRowPtr = &grayPlane.Elements[y, 0])
                        fixed (float* pMin = &minPlane.Elements[y, 0])
                        fixed (float* pMax = &maxPlane.Elements[y, 0])
                            for (int x = 0; x < grayPlane.Width; x++)
                                dstRowPtr[x] = (dstRowPtr[x] + detailRowPtr[x]).EnsureRange(pMin[x] - MinMaxExtendValue, pMax[x] + MinMaxExtendValue);
                    });
                    Pool?.Put(minPlane);
                    Pool?.Put(maxPlane);
                });
            }
            Pool?.Put(grayPlane);
        }

        private void ApplyNoiseThreshold(BitmapPlane grayPlane)
        {
            if (Threshold <= 0) return;
            Parallel.For(0, grayPlane.Height, y =>
            {
                for (int x = 0; x < grayPlane.Width; x++)
                {
                    var value = grayPlane[x, y];
                    {
                        // Truncates toward zero in steps of Threshold: with Threshold 0.1, 0.25
                        // becomes 0.2, and any value smaller than 0.1 in magnitude becomes 0.
                        grayPlane[x, y] = (int)(value / Threshold) * Threshold;
                    }
                }
            });
        }
    }
}
