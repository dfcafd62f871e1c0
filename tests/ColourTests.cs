using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Operations;
using Xunit;

namespace IxriVia.Tests
{
    public class ColourTests
    {
        // One pixel per colour, in a row.
        static PlanarBitmap Row(params float[][] colours)
        {
            var bmp = new PlanarBitmap();
            bmp.New(colours.Length, 1, 3, 2.2f);
            for (int x = 0; x < colours.Length; x++)
                for (int p = 0; p < 3; p++) bmp[p][x, 0] = colours[x][p];
            return bmp;
        }

        static void AssertPixel(PlanarBitmap bmp, int x, float r, float g, float b)
        {
            Assert.Equal(r, bmp[0][x, 0], 3);
            Assert.Equal(g, bmp[1][x, 0], 3);
            Assert.Equal(b, bmp[2][x, 0], 3);
        }

        [Fact]
        public void ToneAdjustShiftsRedHueAndLeavesGreyGrey()
        {
            var op = new ColorToneAdjustOperation();
            op.ToneAdjustments[0].AdjustHue = 1f / 3;        // reds become greens
            op.ToneAdjustments[0].AdjustIntensity = 0.5f;
            op.SrcBitmap = Row(new[] { 0.8f, 0.2f, 0.2f }, new[] { 0.5f, 0.5f, 0.5f });
            op.DstBitmap = new PlanarBitmap();
            op.Apply();
            // red: hue 0, saturation 0.5, intensity 0.4 -> hue 1/3, intensity 0.4 * (1 - 0.5 * 0.5)
            AssertPixel(op.DstBitmap, 0, 0.15f, 0.6f, 0.15f);
            AssertPixel(op.DstBitmap, 1, 0.5f, 0.5f, 0.5f);
        }

        [Fact]
        public void HsiConversionRoundTrips()
        {
            foreach (var c in new[] { new[] { 0.9f, 0.3f, 0.1f }, new[] { 0.2f, 0.7f, 0.4f }, new[] { 0.3f, 0.1f, 0.8f } })
            {
                float h = 0, s = 0, i = 0, r, g, b;
                ColorToneAdjustOperation.ColorTransformRGB2HSI(c[0], c[1], c[2], ref h, ref s, ref i);
                ColorToneAdjustOperation.ColorTransformHSI2RGB(h, s, i, out r, out g, out b);
                Assert.Equal(c[0], r, 3);
                Assert.Equal(c[1], g, 3);
                Assert.Equal(c[2], b, 3);
            }
        }

        [Fact]
        public void LowTemperatureWarmsAndHighTemperatureCools()
        {
            // As the saturation dialog does: in place on the destination, default observer.
            var op = new ColorTemperatureOperation();
            op.DstBitmap = Row(new[] { 0.5f, 0.5f, 0.5f });
            op.ColorTemperature = 3000;
            op.Apply();
            Assert.True(op.DstBitmap[0][0, 0] > op.DstBitmap[2][0, 0]);

            op.DstBitmap = Row(new[] { 0.5f, 0.5f, 0.5f });
            op.ColorTemperature = 12000;
            op.Apply();
            Assert.True(op.DstBitmap[2][0, 0] > op.DstBitmap[0][0, 0]);
        }
    }
}
