/*
 * Runs several image operations on small synthetic images and checks measurable results rather
 * than exact pixels: a domain transform filter, a Laplacian filter in linear and log domains,
 * Canny edge detection, an edge detect filter and a YCbCr conversion. NoisyStep builds the shared
 * test image, and Roughness and ColumnMean measure it. AssertStepKeptNoiseSmoothed combines the
 * two measures into one check. Each test sets properties on an operation and then calls Apply.
 * Some tests change a property on the same operation object and call Apply again, then check the
 * new DstBitmap.
 */
using System;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Operations;
using Xunit;

namespace IxriVia.Tests
{
    public class FiltersATests
    {
        // A 64 x 32 gray image, 0.2 left of column 32 and 0.8 from there on, with noise of +-0.04.
        static PlanarBitmap NoisyStep()
        {
            // The fixed seed makes the noise the same on every run, so the thresholds below give a
            // repeatable result.
            var random = new Random(1);
            var bmp = new PlanarBitmap();
            bmp.New(64, 32, 1, 2.2f);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 64; x++)
                    bmp[0][x, y] = (x < 32 ? 0.2f : 0.8f) + (float)(random.NextDouble() - 0.5) * 0.08f;
            return bmp;
        }

        // Mean absolute difference between horizontal neighbours inside each flat half.
        static float Roughness(BitmapPlane p)
        {
            float sum = 0;
            // The window keeps 4 pixels from every border and skips x == 32, whose pair straddles
            // the 0.6 step. That gives 24 rows of 56 - 1 = 55 pairs, which is the divisor below.
            for (int y = 4; y < 28; y++)
                for (int x = 4; x < 60; x++)
                    if (x != 32) sum += Math.Abs(p[x, y] - p[x - 1, y]);
            return sum / (24 * 55);
        }

        static float ColumnMean(BitmapPlane p, int x)
        {
            float sum = 0;
            // All 32 rows are averaged, so single noisy pixels barely move the column value.
            for (int y = 0; y < 32; y++) sum += p[x, y];
            return sum / 32;
        }

        static void AssertStepKeptNoiseSmoothed(PlanarBitmap src, PlanarBitmap dst)
        {
            // Columns 31 and 32 sit on either side of the step, so their means must stay near 0.2
            // and 0.8 for the edge to count as kept unblurred.
            Assert.True(Roughness(dst[0]) < Roughness(src[0]) / 2, "noise not smoothed");
            Assert.InRange(ColumnMean(dst[0], 31), 0.15f, 0.3f);
            Assert.InRange(ColumnMean(dst[0], 32), 0.7f, 0.85f);
        }

        [Fact]
        public void DomainTransformSmoothsNoiseAndKeepsStep()
        {
            // As the dialog sets it up, with no joint image and the source's gamma.
            var src = NoisyStep();
            var op = new DomainTransformFilterOperation { SrcBitmap = src, DstBitmap = new PlanarBitmap(2.2f) };
            op.SigmaS = 20;
            op.SigmaR = 0.2;
            op.NumIterations = 3;
            op.Gamma = src.Gamma;
            op.Apply();
            AssertStepKeptNoiseSmoothed(src, op.DstBitmap);

            // Sharpening adds the detail that the smoothing removes.
            op.SharpenAmount = 1;
            op.Apply();
            Assert.True(Roughness(op.DstBitmap[0]) > Roughness(src[0]) * 1.5f, "not sharpened");
        }

        [Fact]
        public void LaplacianFilterSmoothsDetailsKeepsEdgesAndCompressesTones()
        {
            // Alpha > 1 smooths the details below the threshold, Beta 1 keeps the edges.
            var src = NoisyStep();
            var op = new LaplacianFilterOperation { SrcBitmap = src, DstBitmap = new PlanarBitmap(2.2f) };
            op.Threshold = 0.2f;
            op.Alpha = 4;
            op.Beta = 1;
            // NaN here and 0 further down lead to different results: only with 0 does the test
            // require the output to span exactly 0..1.
            op.OutlierReductionFilterSize = float.NaN;
            op.Apply();
            AssertStepKeptNoiseSmoothed(src, op.DstBitmap);

            // Beta < 1 compresses the step; the outlier reduction stretches the result to 0..1.
            op.Beta = 0.2f;
            op.Apply();
            // Columns 16 and 48 are the centres of the two halves, whose source difference is
            // about 0.6. A result of 0.05 to 0.4 shows the step was compressed.
            float step = ColumnMean(op.DstBitmap[0], 48) - ColumnMean(op.DstBitmap[0], 16);
            Assert.InRange(step, 0.05f, 0.4f);
            op.OutlierReductionFilterSize = 0;
            op.Apply();
            // The span max - min must equal 1 to three decimal places.
            Assert.Equal(1, op.DstBitmap[0].Max() - op.DstBitmap[0].Min(), 3);
        }

        [Fact]
        public void LaplacianFilterInTheLogDomainCompressesHdrAndKeepsColourRatios()
        {
            // As the HDR file-open job sets it up: linear values over three decades, log domain.
            var src = new PlanarBitmap();
            src.New(64, 16, 3, 1);
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 64; x++)
                {
                    // v runs over three decades. x = 0 gives 0.001, x = 63 gives 1, and x = 40
                    // gives about 10^1.905 / 1000 ≈ 0.080.
                    float v = (float)Math.Pow(1000, x / 63.0) / 1000;
                    src[0][x, y] = v;
                    // Planes 1 and 2 hold a half and a quarter of plane 0, so the colour ratios
                    // the asserts check are 2 and 4.
                    src[1][x, y] = v / 2;
                    src[2][x, y] = v / 4;
                }
            var op = new LaplacianFilterOperation { SrcBitmap = src, DstBitmap = new PlanarBitmap(2.2f), LogDomain = true, Threshold = 0.2f, Alpha = 1, Beta = 0.2f };
            // Uses two levels fewer than GetMaxLevels reports for this plane.
            op.MaxLevel = LaplacianFilterOperation.GetMaxLevels(src[0]) - 2;
            op.Apply();
            var dst = op.DstBitmap;
            // In the source the ratio between column 63 and column 0 is 1000; a result between 2
            // and 100 shows the range was compressed.
            Assert.InRange(dst[0][63, 8] / dst[0][0, 8], 2, 100);
            Assert.Equal(2, dst[0][40, 8] / dst[1][40, 8], 2);
            Assert.Equal(4, dst[0][40, 8] / dst[2][40, 8], 2);
        }

        [Fact]
        public void CannyMarksTheOutlineOfASquareOnly()
        {
            var src = new PlanarBitmap();
            src.New(32, 32, 3, 2.2f);
            for (int p = 0; p < 3; p++)
                for (int y = 10; y < 22; y++)
                    for (int x = 10; x < 22; x++) src[p][x, y] = 0.6f;
            var op = new CannyEdgeDetector { SrcBitmap = src, DstBitmap = new PlanarBitmap(2.2f), HighThreshold = 0.2f, LowThreshold = 0.1f };
            op.Apply();
            // Plane 2 of the output serves as the edge map; the sums below require marked pixels
            // to be 1.
            var edges = op.DstBitmap[2];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Only the ring of pixels next to the square's boundary may be marked.
                    bool nearOutline = x >= 9 && x <= 22 && y >= 9 && y <= 22 && !(x >= 11 && x <= 20 && y >= 11 && y <= 20);
                    if (!nearOutline) Assert.True(edges[x, y] == 0, $"edge in a flat area at {x},{y}");
                }
            // Away from the corners each row and column crosses the outline once on each side.
            for (int i = 12; i < 20; i++)
            {
                // Rows 12..19 avoid the corners; in each row exactly one of columns 9 and 10 may
                // be marked.
                Assert.Equal(1, edges[9, i] + edges[10, i]);
                Assert.Equal(1, edges[21, i] + edges[22, i]);
                Assert.Equal(1, edges[i, 9] + edges[i, 10]);
                Assert.Equal(1, edges[i, 21] + edges[i, 22]);
            }
        }

        [Fact]
        public void EdgeDetectFilterGivesTheGradientAtAnEdgeOnly()
        {
            // As the local contrast operation sets it up.
            var plane = new BitmapPlane(32, 16);
            for (int y = 0; y < 16; y++)
                for (int x = 16; x < 32; x++) plane[x, y] = 1;
            var filter = new EdgeDetectFilter { FilterSize = 0.1f, Scale = 2 };
            var edges = new BitmapPlane(32, 16);
            filter.Apply(plane, edges);
            // Column 15 borders the step; columns 8 and 24 lie 8 pixels away on flat ground.
            Assert.InRange(edges[15, 8], 0.9f, 1.1f);
            Assert.Equal(0, edges[8, 8], 3);
            Assert.Equal(0, edges[24, 8], 3);
        }

        [Fact]
        public void GrayscaleAndYCbCrGiveTheKnownValues()
        {
            var bmp = new PlanarBitmap();
            bmp.New(1, 1, 3, 2.2f);
            bmp[0][0, 0] = 1;
            bmp[1][0, 0] = 0.5f;
            var ycc = new ColorSpaceConversionOperation { SrcBitmap = bmp, DstBitmap = new PlanarBitmap(2.2f), Trans = ColorSpaceConversionOperation.YCbCrTransform };
            ycc.Apply();
            // With RGB (1, 0.5, 0), the well-known weights give Y = 0.299 + 0.587 × 0.5 = 0.5925,
            // Cb = -0.168736 - 0.331264 × 0.5 = -0.334368 and Cr = 0.5 - 0.418688 × 0.5 =
            // 0.290656.
            Assert.Equal(0.5925f, ycc.DstBitmap[0][0, 0], 4);
            Assert.Equal(-0.334368f, ycc.DstBitmap[1][0, 0], 4);
            Assert.Equal(0.290656f, ycc.DstBitmap[2][0, 0], 4);
            // The inverse, in place, brings the colour back.
            ycc.Trans = ycc.Trans.Invert();
            // With no SrcBitmap set, Apply works on DstBitmap itself.
            ycc.SrcBitmap = null;
            ycc.Apply();
            Assert.Equal(1, ycc.DstBitmap[0][0, 0], 4);
            Assert.Equal(0.5f, ycc.DstBitmap[1][0, 0], 4);
            Assert.Equal(0, ycc.DstBitmap[2][0, 0], 4);

            // The expected grey value is the 0.5925 luma above, taken from bmp's own 1, 0.5, 0.
            bmp.ConvertToGrayscale(true);
            Assert.Equal(1, bmp.PlaneCount);
            Assert.Equal(0.5925f, bmp[0][0, 0], 4);
        }
    }
}
