/*
 * Runs the resize operations on planar float bitmaps the way the resize dialog does. The bitmap is
 * set as the destination with a new size, Apply resizes it in place, and the test reads the planes
 * back. One theory checks every method for the requested size and a flat result on a flat input.
 * Further tests cover edge sharpness, canvas crop and pad, mirror tiling, 2x2 halving, the alpha
 * plane through XBR and the selection stretch. The last test runs the denoise dialog on an STA
 * thread with a timeout and presses OK once it shows.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Forms;
using IxriVia.ImageProcessing.Operations;
using Xunit;

namespace IxriVia.Tests
{
    public class ResizeTests
    {
        private static PlanarBitmap Image(int width, int height, Func<int, int, float> value)
        {
            // A single plane is filled from the function, then wrapped in a one-plane bitmap.
            var plane = new BitmapPlane(width, height);
            plane.ProcessElementWise(value);
            return new PlanarBitmap(plane, 2.2f);
        }

        private static PlanarBitmap Resize(AbstractResizeOperation operation, PlanarBitmap bitmap, int width, int height)
        {
            // As the resize dialog does: the image itself is the destination.
            operation.DstBitmap = bitmap;
            // The operation resizes DstBitmap itself, so the same object comes back with the new
            // size.
            operation.NewWidth = width;
            operation.NewHeight = height;
            operation.Apply();
            return bitmap;
        }

        [Theory]
        [InlineData("WarpSharp")]
        [InlineData("Bilinear")]
        [InlineData("Wiener4")]
        [InlineData("Wiener6")]
        [InlineData("Duplication")]
        [InlineData("Mirror")]
        [InlineData("Lanczos2")]
        [InlineData("Sinc")]
        [InlineData("XBR")]
        [InlineData("Waifu2x")]
        public void EachMethodGivesTheSizeAskedForAndKeepsAFlatImageFlat(string method)
        {
            // The factory builds a fresh operation for each target size, so no state carries over
            // between the two resizes.
            Func<AbstractResizeOperation> create = () =>
            {
                switch (method)
                {
                    case "WarpSharp": return new ResizeWarpSharpOperation { EdgeSharpening = 0.4f };
                    case "Bilinear": return new ResizeBilinearOperation();
                    case "Wiener4": return new ResizeWienerOperation { M = 4 };
                    case "Wiener6": return new ResizeWienerOperation { M = 6 };
                    case "Duplication": return new ResizeDuplicationOperation();
                    case "Mirror": return new ResizeDuplicationMirrorOperation();
                    case "Lanczos2": return new ResizeLanczosOperation { FilterFunc = ResizeLanczosOperation.Lanczos2, FilterWindow = 2f };
                    case "Sinc": return new ResizeLanczosOperation { FilterFunc = ResizeLanczosOperation.Sinc, FilterWindow = 8f };
                    case "XBR": return new XBRResizeWrapperOperation();
                    default:
                        // The stand-in program, copied beside the tests.
                        Waifu2xResizeWrapperOperation.Waifu2x_caffe_cui_Path = Path.Combine(
                            Path.GetDirectoryName(typeof(ResizeTests).Assembly.Location), "waifu2x-caffe-cui.exe");
                        return new Waifu2xResizeWrapperOperation();
                }
            };
            // Up (XBR by 3 then Lanczos down to 17) and down.
            foreach (var size in new[] { (17, 13), (4, 3) })
            {
                // The 7x5 flat image goes up to 17x13 and down to 4x3. Every element must stay 0.5
                // to two decimals, and the tuple compare checks width and height together.
                var bitmap = Resize(create(), Image(7, 5, (x, y) => 0.5f), size.Item1, size.Item2);
                Assert.Equal(size, (bitmap.Width, bitmap.Height));
                foreach (float v in bitmap[0].Elements) Assert.Equal(0.5f, v, 2);
            }
        }

        [Fact]
        public void WarpSharpUpsamplingKeepsAStepEdgeSharperThanBilinear()
        {
            Func<AbstractResizeOperation, int> softPixels = operation =>
            {
                // The step from 0.2 to 0.8 sits at x = 8 and is scaled 4x. The count takes pixels
                // of row 16 strictly between 0.25 and 0.75.
                var bitmap = Resize(operation, Image(16, 8, (x, y) => x < 8 ? 0.2f : 0.8f), 64, 32);
                int count = 0;
                for (int x = 0; x < 64; x++) if (Math.Abs(bitmap[0][x, 16] - 0.5f) < 0.25f) count++;
                return count;
            };
            int bilinear = softPixels(new ResizeBilinearOperation());
            // Bilinear must produce at least 3 soft pixels, so "fewer than bilinear" is a real
            // margin for WarpSharp to beat.
            Assert.True(bilinear >= 3);
            Assert.True(softPixels(new ResizeWarpSharpOperation { EdgeSharpening = 0.4f }) < bilinear);
        }

        [Fact]
        public void CanvasCropsAndPadsAtTheRightAndBottom()
        {
            // The values are 1 + x + 10y. Going from 4x3 to 6x2 drops row 2 and appends two zero
            // columns on the right.
            var bitmap = Resize(new ResizeCanvasOperation(), Image(4, 3, (x, y) => 1 + x + 10 * y), 6, 2);
            Assert.Equal(new float[,] { { 1, 2, 3, 4, 0, 0 }, { 11, 12, 13, 14, 0, 0 } }, bitmap[0].Elements);
        }

        [Fact]
        public void MirrorResizeTilesMirroredAndFlippedCopies()
        {
            // The two new columns repeat source columns 2 and 1 in mirror order, and the new row 2
            // repeats row 1.
            var bitmap = Resize(new ResizeDuplicationMirrorOperation(), Image(3, 2, (x, y) => 1 + x + 10 * y), 5, 3);
            Assert.Equal(new float[,] { { 1, 2, 3, 3, 2 }, { 11, 12, 13, 13, 12 }, { 11, 12, 13, 13, 12 } }, bitmap[0].Elements);
        }

        [Fact]
        public void HalvingAveragesEach2x2Block()
        {
            // The 2x2 blocks (0, 1, 4, 5) and (2, 3, 6, 7) average 2.5 and 4.5. Bilinear to
            // exactly half size gives the same numbers.
            var src = Image(4, 2, (x, y) => x + 4 * y);
            var half = new ResizeHalfOperation { SrcBitmap = src, DstBitmap = new PlanarBitmap(2.2f) };
            half.Apply();
            var bilinear = new BitmapPlane(2, 1);
            ResizeBilinearOperation.ApplyToPlaneParallel(src[0], bilinear);
            Assert.Equal(new float[,] { { 2.5f, 4.5f } }, half.DstBitmap[0].Elements);
            Assert.Equal(new float[,] { { 2.5f, 4.5f } }, bilinear.Elements);
        }

        [Fact]
        public void XbrCarriesAnAlphaPlaneAlong()
        {
            var alpha = new BitmapPlane(3, 2);
            alpha.ProcessElementWise((x, y) => x == 2 ? 1 : 0);
            // Alpha is 1 only in source column 2. After the 2x resize to 6x4 it lands at output
            // column 5, while column 3, from source column 1, stays 0. The result holds 4 planes
            // with alpha at index 3.
            var bitmap = Resize(new XBRResizeWrapperOperation { SrcAlphaPlane = alpha }, Image(3, 2, (x, y) => 0.5f), 6, 4);
            Assert.Equal(4, bitmap.PlaneCount);
            Assert.Equal(1f, bitmap[3][5, 3], 2);
            Assert.Equal(0f, bitmap[3][3, 3], 2);
        }

        [Fact]
        public void StretchSelectionCountsTheLastColumnOfTheSelection()
        {
            var selection = new BitmapPlane(4, 2);
            selection.ProcessElementWise((x, y) => x == 3 ? 1 : 0);
            // Only column 3 is selected, and the values equal x. Widening 4 to 6 repeats column 3
            // three times and keeps columns 0..2 unchanged.
            var bitmap = Resize(new StretchSelectionOperation { Selection = selection }, Image(4, 2, (x, y) => x), 6, 2);
            Assert.Equal(6, bitmap.Width);
            Assert.Equal(new[] { 0, 1, 2, 3, 3, 3 }, Enumerable.Range(0, 6).Select(x => (int)Math.Round(bitmap[0][x, 0])));
        }

        private class ImageChild : IAnalyzerImageChild
        {
            /// <summary>
            /// This gives the GUI a bitmap to work on. InvalidateDisplayBitmap does nothing.
            /// </summary>
            public PlanarBitmap ChildBitmap { get; set; }
            public void InvalidateDisplayBitmap() { }
        }

        [Fact]
        public void DenoiseDialogRunsTheDenoiserAndClosesOnOkWhileItRuns()
        {
            // A network file beside the assembly makes the (stand-in) denoiser available.
            string network = Path.Combine(Path.GetDirectoryName(typeof(AIDenoisingOperationGUI).Assembly.Location), "standin.pb");
            // An empty file is enough for the check, and finally removes it even when an assert
            // fails.
            File.WriteAllText(network, "");
            try
            {
                // All three 8x8 planes are black except a single 1 at (3, 3).
                var bitmap = new PlanarBitmap(3, 2.2f);
                foreach (var plane in bitmap.Planes)
                {
                    plane.New(8, 8);
                    plane[3, 3] = 1;
                }
                object result = null;
                // On a thread of its own, so that a hanging dialog fails the test.
                var thread = new Thread(() =>
                {
                    try
                    {
                        var gui = new AIDenoisingOperationGUI();
                        var ok = (Button)gui.Controls.Find("_okButton", true).Single();
                        // BeginInvoke posts the OK click, so it runs after Shown returns and the
                        // dialog's own processing is under way.
                        gui.Shown += (s, e) => gui.BeginInvoke(new Action(ok.PerformClick));
                        // An exception is stored as the result, so the Equal(true, result) assert
                        // below reports it instead of losing it on the worker thread.
                        result = gui.Execute(new ImageChild { ChildBitmap = bitmap });
                    }
                    catch (Exception e)
                    {
                        result = e;
                    }
                }) { IsBackground = true };
                // WinForms dialogs need an STA thread. IsBackground keeps a hung dialog from
                // holding the process open after the 60-second Join gives up.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                Assert.True(thread.Join(60000), "the dialog hangs");
                Assert.Equal(true, result);
                // The stand-in denoiser's 3x3 mean spreads the bright pixel.
                Assert.True(bitmap[1][3, 3] < 0.9f && bitmap[1][4, 4] > 0);
            }
            finally
            {
                File.Delete(network);
            }
        }
    }
}
