/*
 * Tests median, threshold and several noise-reducing operations, plus patch-based hole filling, on
 * small synthetic images. NoisyStep builds the shared noisy step image at gamma 1. Roughness and
 * ColumnMean turn a result into numbers that AssertNoiseSmoothedStepKept checks. The texture tests
 * pass a mask plane whose 1s mark the pixels to fill and then read the filled pixels back from the
 * same bitmap.
 */
using System;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Operations;
using Xunit;

namespace IxriVia.Tests
{
    public class FiltersCTests
    {
        // A 32 x 16 gray image at gamma 1, 0.2 left of column 16 and 0.8 from there on, with noise of +-0.05.
        static PlanarBitmap NoisyStep()
        {
            // The fixed seed makes the test repeatable. (NextDouble() - 0.5) × 0.1 gives noise in
            // [-0.05, 0.05).
            var random = new Random(2);
            var bmp = new PlanarBitmap();
            bmp.New(32, 16, 1, 1);
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 32; x++)
                    bmp[0][x, y] = (x < 16 ? 0.2f : 0.8f) + (float)(random.NextDouble() - 0.5) * 0.1f;
            return bmp;
        }

        // Mean absolute difference between horizontal neighbours inside each flat half.
        static float Roughness(BitmapPlane p)
        {
            float sum = 0;
            // Rows 2..13 give 12 rows, and columns 3..29 minus the step pair at 16 give 26 pairs
            // per row, matching the divisor 12 × 26.
            for (int y = 2; y < 14; y++)
                for (int x = 3; x < 30; x++)
                    if (x != 16) sum += Math.Abs(p[x, y] - p[x - 1, y]);
            return sum / (12 * 26);
        }

        static float ColumnMean(BitmapPlane p, int x)
        {
            float sum = 0;
            for (int y = 0; y < 16; y++) sum += p[x, y];
            return sum / 16;
        }

        static void AssertNoiseSmoothedStepKept(PlanarBitmap src, PlanarBitmap dst)
        {
            Assert.True(Roughness(dst[0]) < Roughness(src[0]) / 2, "noise not smoothed");
            // Columns 15 and 16 are the last dark and first bright columns, held to a band of
            // ±0.05 around 0.2 and 0.8.
            Assert.InRange(ColumnMean(dst[0], 15), 0.15f, 0.25f);
            Assert.InRange(ColumnMean(dst[0], 16), 0.75f, 0.85f);
        }

        [Fact]
        public void MedianFilterTakesTheMiddleValueOfTheWindow()
        {
            var plane = new BitmapPlane(3, 3);
            float[] values = { 7, 2, 9, 4, 1, 8, 3, 6, 5 };
            for (int i = 0; i < 9; i++) plane[i] = values[i];
            MedianFilterOperation.Apply(plane, 3);
            // The centre pixel's 3 x 3 window covers all nine values, whatever order the linear
            // index fills them in, and the median of 1..9 is 5.
            Assert.Equal(5f, plane[1, 1]);
        }

        [Fact]
        public void ThresholdSetsPixelsAtOrAboveToOne()
        {
            var bmp = new PlanarBitmap();
            bmp.New(3, 1, 1, 1);
            bmp[0][0, 0] = 0.2f; bmp[0][1, 0] = 0.5f; bmp[0][2, 0] = 0.7f;
            bmp.ApplyThreshold(0.5f);
            // 0.5 equals the threshold and becomes 1; 0.2 lies below it and becomes 0.
            Assert.Equal(new[] { 0f, 1f, 1f }, new[] { bmp[0][0, 0], bmp[0][1, 0], bmp[0][2, 0] });
        }

        [Fact]
        public void NonLocalMeansSmoothsNoiseAndKeepsStep()
        {
            var src = NoisyStep();
            // Apart from the bitmaps, the operation runs with its default parameters.
            var op = new NonLocalMeansFilterOperation { SrcBitmap = src, DstBitmap = new PlanarBitmap(1f) };
            op.Apply();
            AssertNoiseSmoothedStepKept(src, op.DstBitmap);
        }

        [Fact]
        public void AdaptiveGaussSmoothsNoiseAndKeepsStep()
        {
            // As Increase local contrast's noise filter sets it up: in place, at gamma 1, with no pool.
            var src = NoisyStep();
            // DstBitmap is built from src and no SrcBitmap is set, so the operation works on
            // DstBitmap.
            var op = new AdaptiveGaussFilterOperation { DstBitmap = new PlanarBitmap(src), WindowSize = 5 };
            // The chained assignment sets both strengths to 50.
            op.LuminanceSmoothStrength = op.ChrominanceSmoothStrength = 50;
            op.Apply();
            AssertNoiseSmoothedStepKept(src, op.DstBitmap);
        }

        [Fact]
        public void EdgeAvoidingSmoothingSmoothsNoiseAndKeepsStep()
        {
            var src = NoisyStep();
            var op = new EdgeAvoidingSmoothingOperation { SrcBitmap = src, DstBitmap = new PlanarBitmap(1f) };
            op.Apply();
            AssertNoiseSmoothedStepKept(src, op.DstBitmap);
        }

        [Fact]
        public void TextureSynthesisFillsHoleFromSurroundingTexture()
        {
            // A 96 x 96 checker of 2 x 2 squares, 0.2 and 0.8, with an 8 x 8 hole of 0.5; the
            // operation's defaults, which take the edge-directed synthesis.
            var bmp = new PlanarBitmap();
            bmp.New(96, 96, 1, 1);
            var mask = new BitmapPlane(96, 96);
            for (int y = 0; y < 96; y++)
                for (int x = 0; x < 96; x++)
                {
                    // The hole covers columns and rows 44..51.
                    bool hole = x >= 44 && x < 52 && y >= 44 && y < 52;
                    // Integer division gives 2 x 2 squares. For example, (0, 0) gives 0.2, (2, 0)
                    // gives 0.8 and (2, 2) gives 0.2.
                    bmp[0][x, y] = hole ? 0.5f : (x / 2 + y / 2) % 2 == 0 ? 0.2f : 0.8f;
                    mask[x, y] = hole ? 1 : 0;
                }
            new TextureSynthesisPatchMatchOperation { DstBitmap = bmp, Mask = mask }.Apply();
            int low = 0, high = 0;
            for (int y = 44; y < 52; y++)
                for (int x = 44; x < 52; x++)
                {
                    var v = bmp[0][x, y];
                    // Each filled pixel must be within 0.05 of a checker value, so the 0.5
                    // placeholder fails.
                    Assert.True(Math.Abs(v - 0.2f) < 0.05f || Math.Abs(v - 0.8f) < 0.05f, "not a texture value: " + v);
                    if (v < 0.5f) low++; else high++;
                }
            // The fill must hold both checker values, not one copied patch of a single colour.
            Assert.True(low > 0 && high > 0);
        }

        [Fact]
        public void HoleFillSourcesKeepTheirPatchInsideTheImage()
        {
            // Column 0 and the other border pixels are 1, the inside 0.5. The hole at (0,10), (1,10)
            // is synthesized from the left border; with 3 x 3 patches only centres from column 1 on
            // are sources, so no hole pixel takes the border's 1.
            var bmp = new PlanarBitmap();
            bmp.New(20, 20, 1, 1);
            var mask = new BitmapPlane(20, 20);
            for (int y = 0; y < 20; y++)
                for (int x = 0; x < 20; x++)
                    bmp[0][x, y] = x == 0 || y == 0 || x == 19 || y == 19 ? 1 : 0.5f;
            // Only two pixels are marked: (0, 10) on the left border and (1, 10) just inside it.
            mask[0, 10] = mask[1, 10] = 1;
            new TextureSynthesisPatchMatchOperation
            {
                DstBitmap = bmp, Mask = mask, PatchSize = 3, ScaleLevels = 1, PatchMatchIterations = 0, MinContrast = 1
            }.Apply();
            // Both filled pixels must take the inside value 0.5 rather than the border's 1.
            Assert.Equal(0.5f, bmp[0][0, 10]);
            Assert.Equal(0.5f, bmp[0][1, 10]);
        }
    }
}
