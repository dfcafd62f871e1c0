using System;
using System.Drawing;
using System.IO;
using System.Text;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.FileFormats;
using IxriVia.ImageProcessing.Operations;
using IxriVia.Mathematics.LinearAlgebra;
using Xunit;

namespace IxriVia.Tests
{
    public class CoreTests
    {
        static string TempFile(string ext)
        {
            return Path.Combine(Path.GetTempPath(), "core_" + Guid.NewGuid().ToString("N") + ext);
        }

        static PlanarBitmap Make(int width, int height, int planes, float gamma, Func<int, int, int, float> value)
        {
            var bitmap = new PlanarBitmap(gamma);
            bitmap.New(width, height, planes, gamma);
            for (int p = 0; p < planes; p++)
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++) bitmap[p][x, y] = value(p, x, y);
            return bitmap;
        }

        [Theory]
        [InlineData(".pfm", 0f)]
        [InlineData(".hdr", 0.01f)]
        public void HdrFileOpenFormatsSaveAndLoadThroughPlanarBitmap(string ext, float relativeError)
        {
            // As CSharpWrapper.RegisterPlugin does; 9 pixels wide takes the HDR run-length layout.
            PlanarBitmap.RegisterFileFormatHandler(new PFMFormatHandler());
            PlanarBitmap.RegisterFileFormatHandler(new HDRFormatHandler());
            var source = Make(9, 2, 3, 2.2f, (p, x, y) => (x + 1) * (p + 1) * (y + 0.5f) / 7f);
            var file = TempFile(ext);
            source.SaveToFile(file);
            var loaded = new PlanarBitmap();
            loaded.LoadFromFile(file);
            File.Delete(file);
            Assert.Equal(3, loaded.PlaneCount);
            Assert.Equal(9, loaded.Width);
            for (int p = 0; p < 3; p++)
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 9; x++)
                        Assert.InRange(loaded[p][x, y], source[p][x, y] * (1 - relativeError) - 1e-6f, source[p][x, y] * (1 + relativeError) + 1e-6f);
        }

        [Theory]
        [InlineData(2.2f)]
        [InlineData(1f)]
        public void PngKeepsGamma(float gamma)
        {
            // Values show as v^(1/gamma) * 255: 0.6^gamma is the byte 153 at either gamma.
            float v = (float)Math.Pow(0.6, gamma);
            var source = Make(2, 1, 3, gamma, (p, x, y) => x == 0 ? v : (p == 0 ? 1 : p == 1 ? 0 : v));
            var file = TempFile(".png");
            source.SaveToFile(file);
            using (var png = new Bitmap(file))
            {
                Assert.Equal(Color.FromArgb(153, 153, 153), png.GetPixel(0, 0));
                Assert.Equal(Color.FromArgb(255, 0, 153), png.GetPixel(1, 0));
            }
            var loaded = new PlanarBitmap(gamma);
            loaded.LoadFromFile(file);
            File.Delete(file);
            Assert.Equal(v, loaded[2][1, 0], 3);
            Assert.Equal(1f, loaded[0][1, 0], 3);
        }

        [Fact]
        public void AssignTakeOverAndSwapMovePlanesWithGamma()
        {
            var a = Make(2, 2, 3, 1f, (p, x, y) => p + x * 0.25f);
            var copy = new PlanarBitmap(2.2f);
            copy.Assign(a);
            Assert.NotSame(a[1], copy[1]);
            Assert.Equal(1.25f, copy[1][1, 0]);
            Assert.Equal(1f, copy.Gamma);

            var taken = new PlanarBitmap(2.2f);
            taken.TakeOver(copy);
            Assert.Equal(0, copy.PlaneCount);
            Assert.Equal(1f, taken.Gamma);
            Assert.Equal(1.25f, taken[1][1, 0]);

            var other = Make(1, 1, 1, 2.2f, (p, x, y) => 0.5f);
            PlanarBitmap.SwapContents(taken, other);
            Assert.Equal(2.2f, taken.Gamma);
            Assert.Equal(1, taken.PlaneCount);
            Assert.Equal(3, other.PlaneCount);
            Assert.Equal(1f, other.Gamma);

            // An in-place operation keeps the planes through New(planeCount, gamma): 0.25 shown at
            // gamma 1 is 0.25^2.2 at gamma 2.2.
            other.SetGamma(2.2f, true);
            Assert.Equal(2.2f, other.Gamma);
            Assert.Equal((float)Math.Pow(0.25, 2.2), other[0][1, 0], 5);
        }

        [Fact]
        public void PoolReusesPlanesAndReclaimsCandidates()
        {
            var pool = new BitmapPlanePool();
            var cached = pool.Get(4, 3);
            var kept = cached;
            pool.PutCandidate(cached, () => pool.Put(ref cached));
            Assert.NotSame(kept, pool.Get(5, 3));
            Assert.NotNull(cached);
            Assert.Same(kept, pool.Get(4, 3));
            Assert.Null(cached);

            pool.PutCandidate(kept, () => throw new InvalidOperationException());
            pool.RemoveCandidate(kept);
            Assert.NotSame(kept, pool.Get(4, 3));
            pool.Put(kept);
            Assert.Same(kept, pool.Get(4, 3));
        }

        [Fact]
        public void FirFilterWithoutGpuLibraryCoversEveryPixelClamped()
        {
            // The core's border bands are ROI.Rectangle(x1, y1, x2, y2) regions with x2, y2 left out.
            var src = Make(6, 5, 1, 1f, (p, x, y) => x * x + 10 * y)[0];
            var kernel = new MatrixFloat(new float[,] { { 0, 1, 0 }, { 2, 0, 0 }, { 0, 0, 3 } });
            var op = new FIRFilterOperation { Kernel = kernel };
            var dst = new BitmapPlane();
            op.Apply(src, dst);
            Assert.Equal(AMPStatus.Disabled, AMP.Status);
            for (int y = 0; y < 5; y++)
                for (int x = 0; x < 6; x++)
                    Assert.Equal(src.GetPixelSafe(x, y - 1) + 2 * src.GetPixelSafe(x - 1, y) + 3 * src.GetPixelSafe(x + 1, y + 1), dst[x, y]);
        }

        [Fact]
        public void RegistrationWithoutGpuLibraryFindsShiftUpToTheBorder()
        {
            int keepAlive = 0;
            var plane = new BitmapPlane(4, 4);
            Assert.Equal(IntPtr.Zero, AMP.ComparePlaneSetup(plane, plane, ref keepAlive));
            Assert.Equal(2, keepAlive);

            // The compare rect (inclusive ROI) moved by +-1 reaches the last column and row.
            Func<int, int, float> f = (x, y) => (((x * 7 + y * 13) % 17) + 17) % 17 / 17f;
            var fixedImage = Make(16, 16, 1, 1f, (p, x, y) => f(x, y));
            var image = Make(16, 16, 1, 1f, (p, x, y) => f(x - 1, y + 1));
            var shift = RegistrationOperation.AlignImage(image, fixedImage, 1, 8, false, false);
            Assert.Equal(1, shift.X);
            Assert.Equal(-1, shift.Y);
        }

        [Fact]
        public void PerspectiveCompareCountsEveryPixelOutsideTheImage()
        {
            // A shift of 10 * 500 px maps every one of the fixed image's 1024 x 1024 pixels outside the
            // image, one more than a quarter of its 2047 x 2049 pixels. The rows run in parallel, and
            // no count may be lost.
            var fixedImage = new BitmapPlane(1024, 1024);
            var image = new BitmapPlane(2047, 2049);
            var param = new double[9];
            param[2] = 10;
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            var correlation = typeof(RegistrationOperation).GetMethod("ComparePlanePerspectiveTrans_Correlation", flags, null,
                new[] { typeof(BitmapPlane), typeof(BitmapPlane), typeof(double[]), typeof(int) }, null);
            var absDiff = typeof(RegistrationOperation).GetMethod("ComparePlanePerspectiveTrans_AbsDiff", flags, null,
                new[] { typeof(BitmapPlane), typeof(BitmapPlane), typeof(double[]), typeof(int), typeof(float) }, null);
            Assert.Equal(double.PositiveInfinity, (double)correlation.Invoke(null, new object[] { image, fixedImage, param, 0 }));
            Assert.Equal(double.PositiveInfinity, (double)absDiff.Invoke(null, new object[] { image, fixedImage, param, 0, 1f }));
        }

        [Fact]
        public void VerticalGradientStretchSamplesTheBottomBand()
        {
            var rows = new[] { 0.2f, 0.4f, 0.3f, 0.3f, 0.5f, 0.5f, 0.5f, 0.5f, 0.6f, 0.8f, 0.7f, 1f };
            var src = Make(2, 6, 1, 1f, (p, x, y) => rows[y * 2 + x]);
            var op = new IncreaseLocalContrastOperation
            {
                SrcBitmap = src,
                DstBitmap = new PlanarBitmap(1f),
                Operation = IncreaseLocalContrastOperation.OperationType.AutoVerticalGradient,
                LocalMinMaxFilterSize = 2
            };
            op.Apply();
            Assert.Equal(0f, op.DstBitmap[0][0, 0], 4);
            Assert.Equal(1f, op.DstBitmap[0][1, 5], 4);
            Assert.Equal(0.25f, op.DstBitmap[0][0, 5], 4);
        }

        [Fact]
        public void LocalContrastWithPoolKeepsTheEdgePlaneBuiltAfterAnEdgeDetectionChange()
        {
            // The edge plane of the first run is offered to the pool; after the change it must not
            // be left there, where its callback would free the new edge plane in mid-run.
            var src = Make(16, 16, 1, 1f, (p, x, y) => (x < 8 ? 0.2f : 0.7f) + ((x * 5 + y * 3) % 7) * 0.02f);
            var op = new IncreaseLocalContrastOperation { SrcBitmap = src, DstBitmap = new PlanarBitmap(1f), Pool = new BitmapPlanePool(), LocalMinMaxFilterSize = 8, EdgeDetection = 1 };
            op.Apply();
            op.EdgeDetection = 2;
            op.Apply();
            var fresh = new IncreaseLocalContrastOperation { SrcBitmap = src, DstBitmap = new PlanarBitmap(1f), LocalMinMaxFilterSize = 8, EdgeDetection = 2 };
            fresh.Apply();
            for (int y = 0; y < fresh.DstBitmap.Height; y++)
                for (int x = 0; x < fresh.DstBitmap.Width; x++) Assert.Equal(fresh.DstBitmap[0][x, y], op.DstBitmap[0][x, y]);
        }

        [Fact]
        public void HdrOldRunLengthRepeatsThePreviousPixel()
        {
            // 8 wide, so the first pixel (2, 3, 4, e) is read before the old layout is noticed;
            // (1, 1, 1, 6) repeats the pixel before it six times.
            var file = TempFile(".hdr");
            var header = Encoding.ASCII.GetBytes("#?RADIANCE\nFORMAT=32-bit_rle_rgbe\n\n-Y 1 +X 8\n");
            var pixels = new byte[] { 2, 3, 4, 130, 5, 6, 7, 129, 1, 1, 1, 6 };
            using (var s = File.Create(file))
            {
                s.Write(header, 0, header.Length);
                s.Write(pixels, 0, pixels.Length);
            }
            PlanarBitmap.RegisterFileFormatHandler(new HDRFormatHandler());
            var bitmap = new PlanarBitmap();
            bitmap.LoadFromFile(file);
            File.Delete(file);
            Assert.Equal(16 / 256f, bitmap[2][0, 0]);
            for (int x = 1; x < 8; x++)
                Assert.Equal(new[] { 10 / 256f, 12 / 256f, 14 / 256f }, new[] { bitmap[0][x, 0], bitmap[1][x, 0], bitmap[2][x, 0] });
        }

        [Fact]
        public void CsvFilesLoadAsText()
        {
            var file = TempFile(".csv");
            File.WriteAllText(file, "1,2\n3,4");
            PlanarBitmap.RegisterFileFormatHandler(new TextFormatHandler());
            var bitmap = new PlanarBitmap();
            bitmap.LoadFromFile(file);
            File.Delete(file);
            Assert.Equal(2, bitmap.Width);
            Assert.Equal(4f, bitmap[0][1, 1]);
        }

        [Fact]
        public void MovLoadsTheFirstJpegFrameBehindTheAtoms()
        {
            var file = TempFile(".mov");
            using (var stream = File.Create(file))
            using (var frame = new Bitmap(120, 80))
            {
                using (var graphics = Graphics.FromImage(frame))
                    graphics.Clear(Color.White);
                var atoms = new byte[] { 0, 0, 0, 20, (byte)'f', (byte)'t', (byte)'y', (byte)'p', (byte)'q', (byte)'t', 32, 32, 0, 0, 0, 0, (byte)'q', (byte)'t', 32, 32,
                    0, 0, 0, 0, (byte)'m', (byte)'d', (byte)'a', (byte)'t' };
                stream.Write(atoms, 0, atoms.Length);
                frame.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            PlanarBitmap.RegisterFileFormatHandler(new MJPEGFormatHandler());
            var bitmap = new PlanarBitmap();
            bitmap.LoadFromFile(file);
            File.Delete(file);
            Assert.Equal(120, bitmap.Width);
            Assert.Equal(80, bitmap.Height);
            Assert.InRange(bitmap[1][60, 40], 0.97f, 1.01f);
        }
    }
}
