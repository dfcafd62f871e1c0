/*
 * Runs the image-analyzer plug-in the way the host does. Each test builds windows from pixel
 * functions, and Run makes the first window active, queues a dialog handler that works the
 * controls and presses OK or Cancel, then invokes a menu item by its tag. Results are read
 * straight from each window's mapped pixel memory. One static host lives for the whole process, so
 * the constructor resets its windows, active window and progress callback before each test. Return
 * codes such as 0, 1 and 6 are asserted next to the pixel effects. The last two tests call
 * IncreaseLocalContrastOperation directly on a PlanarBitmap.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ImageAnalyzerHost;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Forms;
using IxriVia.ImageProcessing.ImageAnalyzerPlugins;
using IxriVia.ImageProcessing.Operations;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>
    /// The plug-in as the host runs it: ProcessImage with the stand-in host's callback, and the
    /// user's part done on the dialog once it shows.
    /// </summary>
    public class PluginTests
    {
        // RegisterPlugin appends the menu items to a process-wide list, so it is done once.
        static readonly Host _host = new Host();

        /// <summary>
        /// xUnit constructs the class once per test, so this reset runs before every test. Without
        /// it, windows left by one test would shift Windows[0] and the generated names in the next.
        /// </summary>
        public PluginTests()
        {
            _host.Windows.Clear();
            _host.Active = null;
            _host.Progress = p => { };
        }

        /// <summary>
        /// Adds a window; pixel(x, y, channel) gives the bytes, channels blue, green, red.
        /// </summary>
        static ImageWindow Window(int width, int height, bool colour, Func<int, int, int, int> pixel)
        {
            int bytesPerPixel = colour ? 3 : 1;
            // Each row is padded to a multiple of 4 bytes. For example, a colour width of 7 needs
            // 21 bytes, and (21 + 3) & ~3 gives 24.
            var image = new ImageContainer { Width = width, Height = height, BytesPerLine = (width * bytesPerPixel + 3) & ~3 };
            image.PixelFormat = colour ? ImageContainer.Format.Format24bppRgb : ImageContainer.Format.Format8bppIndexed;
            var bytes = new byte[image.BytesPerLine * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    for (int c = 0; c < bytesPerPixel; c++)
                        bytes[y * image.BytesPerLine + x * bytesPerPixel + c] = (byte)pixel(x, y, c);
            // The array is pinned only around CreateWindow. Later reads go through
            // window.Image.Map, not through this array.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            image.Map = handle.AddrOfPinnedObject();
            // Names follow the window count, so the second window made in a test is window1.png,
            // which the domain transform test looks for.
            var window = _host.CreateWindow("window" + _host.Windows.Count + ".png", image);
            handle.Free();
            return window;
        }

        static int Pixel(ImageWindow window, int x, int y, int c = 0)
        {
            var image = window.Image;
            // The byte offset is y * BytesPerLine + x * bytesPerPixel + c. The channel index
            // counts from 0 as blue on colour images.
            return Marshal.ReadByte(image.Map, y * image.BytesPerLine + x * (image.PixelFormat == ImageContainer.Format.Format24bppRgb ? 3 : 1) + c);
        }

        /// <summary>
        /// Clicks the menu item on the first window; user works the dialog, then OK is pressed.
        /// </summary>
        static int Run(string caption, Action<Form> user = null, bool ok = true)
        {
            _host.Active = _host.Windows[0];
            // The handler is registered before the menu item runs, so it fires when the
            // operation's dialog shows. After the user action it clicks AcceptButton or
            // CancelButton.
            Host.WhenDialogShows(f =>
            {
                user?.Invoke(f);
                (ok ? f.AcceptButton : f.CancelButton).PerformClick();
            });
            // Single throws if the caption is missing or appears twice. The tag is passed through
            // to RunMenuItem as it stands.
            return _host.RunMenuItem(_host.MenuItems.Single(m => m.Caption == caption + "...").Tag);
        }

        static void Set(Form form, int param, float value)
        {
            ((BitmapOperationTrackbarForm)form).Params[param].Value = value;
        }

        // Pixels of a row strictly between two levels: fewer when an edge is sharper
        static int EdgeWidth(ImageWindow window, int y)
        {
            // Both bounds are exclusive, so only pixels in 81..175 count.
            return Enumerable.Range(0, window.Image.Width).Count(x => Pixel(window, x, y) > 80 && Pixel(window, x, y) < 176);
        }

        static double Deviation(ImageWindow window, int x0, int x1, int y0, int y1)
        {
            var values = Enumerable.Range(y0, y1 - y0).SelectMany(y => Enumerable.Range(x0, x1 - x0).Select(x => (double)Pixel(window, x, y))).ToArray();
            // This is the population standard deviation, sqrt(E[v²] - E[v]²), over x0..x1-1 and
            // y0..y1-1.
            return Math.Sqrt(values.Average(v => v * v) - Math.Pow(values.Average(), 2));
        }

        [Fact]
        public void RegisterPluginHandsTheHostTenMenuItemsAndTheFileOpenFilter()
        {
            Assert.Equal(new[] { "Advanced sharpen...", "Domain transform filter...", "Increase local contrast...", "Laplacian pyramid filter...",
                "Warp sharp resize...", "Canny edge detector...", "Saturation and vibrance...", "Hole fill texture synthesis...", "Script...",
                "Register images..." }, _host.MenuItems.Select(m => m.Caption));
            // The tags equal the menu positions 0 to 9. FileOpenTag 3 is the Laplacian pyramid
            // filter, the dialog the PFM open test expects.
            Assert.Equal(Enumerable.Range(0, 10), _host.MenuItems.Select(m => m.Tag));
            Assert.Equal("Operations|Filters|Edge detection", _host.MenuItems[5].Menu);
            Assert.Equal("HDR image (*.pfm,*.hdr)|*.pfm;*.hdr", _host.FileOpenFilter);
            Assert.Equal(3, _host.FileOpenTag);
        }

        [Fact]
        public void AdvancedSharpenSteepensAnEdge()
        {
            // The ramp is clamped to 32..224. Across x = 14..19 it gives 32, 72, 112, 152, 192,
            // 224, so only x = 16 and 17 fall in the 81..175 band before sharpening.
            var window = Window(32, 16, false, (x, y, c) => Math.Min(224, Math.Max(32, 32 + (x - 14) * 40)));
            int before = EdgeWidth(window, 8);
            Assert.Equal(0, Run("Advanced sharpen"));
            Assert.True(EdgeWidth(window, 8) < before);
        }

        [Fact]
        public void DomainTransformSmoothsNoiseAndKeepsTheEdgeAndOffersOpenImagesByFileName()
        {
            var random = new Random(1);
            // A fixed seed keeps the ±20 noise reproducible. The flat second window gives the
            // joint-image combo an entry to list.
            var window = Window(32, 32, false, (x, y, c) => (x < 16 ? 60 : 190) + random.Next(-20, 21));
            Window(32, 32, false, (x, y, c) => 128);
            // The sample area stays inside the left half, away from both the edge and the border.
            double noise = Deviation(window, 2, 14, 2, 30);
            string[] jointImages = null;
            Assert.Equal(0, Run("Domain transform filter", f =>
            {
                var combo = f.Controls.Find("_tabPage0", true).Single().Controls.OfType<ComboBox>().First(c => "<none>".Equals(c.Items[0]));
                jointImages = combo.Items.Cast<object>().Select(combo.GetItemText).ToArray();
            }));
            Assert.Contains("window1.png", jointImages);
            Assert.True(Deviation(window, 2, 14, 2, 30) < noise / 2);
            // Nominally the two sides differ by 130. Requiring more than 90 across x = 13 and 18
            // shows the smoothing did not blur the edge away.
            Assert.True(Pixel(window, 18, 16) - Pixel(window, 13, 16) > 90);
        }

        [Fact]
        public void LaplacianCtrlCLeavesAnImageTheClipboardCanRead()
        {
            Window(32, 32, false, (x, y, c) => x * 8);
            // OnKeyDown is protected, so reflection sends the Ctrl+C key event. The test passes if
            // reading the clipboard afterwards does not throw.
            Assert.Equal(0, Run("Laplacian pyramid filter", f => typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(f, new object[] { new KeyEventArgs(Keys.Control | Keys.C) })));
            Clipboard.GetImage();
        }

        [Fact]
        public void IncreaseLocalContrastStretchesAColourImage()
        {
            // Each channel starts within 100..139, a spread of 40. The assert asks the green
            // channel to spread more than 60.
            var window = Window(32, 32, true, (x, y, c) => 100 + (x + y + c * 5) % 40);
            Assert.Equal(0, Run("Increase local contrast"));
            var values = Enumerable.Range(0, 32).SelectMany(y => Enumerable.Range(0, 32).Select(x => Pixel(window, x, y, 1))).ToArray();
            Assert.True(values.Max() - values.Min() > 60);
        }

        [Fact]
        public void LocalContrastWhiteBalanceStaysOffWithoutASelectionWhenTheOperationChanges()
        {
            Window(8, 8, true, (x, y, c) => 100 + x * 10 + c * 5);
            bool enabled = true;
            Assert.Equal(0, Run("Increase local contrast", f =>
            {
                // The first combo in the first tab page is switched to index 1. Then the enabled
                // state of parameter 14 is read while the dialog is open. No selection is set on
                // this window.
                f.Controls.Find("_tabPage0", true).Single().Controls.OfType<ComboBox>().First().SelectedIndex = 1;
                enabled = ((BitmapOperationTrackbarForm)f).Params[14].Enabled; // the white balance slider
            }));
            Assert.False(enabled);
        }

        [Fact]
        public void LaplacianFilterCompressesTheDynamicRange()
        {
            // The halves sit near 20 and 235, about 215 apart, with ±8 stripes. The filter must
            // bring that difference under 180.
            var window = Window(32, 32, false, (x, y, c) => (y < 16 ? 20 : 235) + (x % 4 < 2 ? 8 : -8));
            Assert.Equal(0, Run("Laplacian pyramid filter"));
            Assert.True(Pixel(window, 8, 24) - Pixel(window, 8, 8) < 180);
        }

        [Fact]
        public void WarpSharpResizeDoublesTheImage()
        {
            Window(16, 12, true, (x, y, c) => x < 8 ? 50 : 200);
            Assert.Equal(0, Run("Warp sharp resize"));
            // Exactly one window remains after the resize.
            var window = _host.Windows.Single();
            Assert.Equal(32, window.Image.Width);
            Assert.Equal(24, window.Image.Height);
            // Pixel (28, 12) in the doubled image lies in the right half, so its red channel must
            // stay near the source value 200.
            Assert.InRange(Pixel(window, 28, 12, 2), 190, 210);
        }

        [Fact]
        public void CannyMarksTheEdgesOfASquare()
        {
            // The square covers 10..21 on both axes, so its left edge is between x = 9 and 10. The
            // far background and the square's interior must both come out 0.
            var window = Window(32, 32, false, (x, y, c) => x >= 10 && x < 22 && y >= 10 && y < 22 ? 200 : 30);
            Assert.Equal(0, Run("Canny edge detector"));
            Assert.True(Enumerable.Range(9, 2).Any(x => Pixel(window, x, 16) > 128));
            Assert.Equal(0, Pixel(window, 4, 4));
            Assert.Equal(0, Pixel(window, 16, 16));
        }

        [Fact]
        public void SaturationZeroMakesTheImageGrey()
        {
            var window = Window(8, 8, true, (x, y, c) => c == 2 ? 200 : 60);
            // Parameter 0 is set to 0. Red starts at 200 against 60 in blue and green, so all
            // three channels ending within 1 of each other shows the image turned grey.
            Assert.Equal(0, Run("Saturation and vibrance", f => Set(f, 0, 0)));
            Assert.InRange(Pixel(window, 3, 3, 2) - Pixel(window, 3, 3, 0), -1, 1);
            Assert.InRange(Pixel(window, 3, 3, 1) - Pixel(window, 3, 3, 0), -1, 1);
        }

        [Fact]
        public void CancelLeavesTheWindowAsItWas()
        {
            var window = Window(8, 8, true, (x, y, c) => c == 2 ? 200 : 60);
            // A cancelled dialog returns 1 and leaves the original bytes untouched.
            Assert.Equal(1, Run("Saturation and vibrance", f => Set(f, 0, 0), ok: false));
            Assert.Equal(200, Pixel(window, 3, 3, 2));
            Assert.Equal(60, Pixel(window, 3, 3, 0));
        }

        [Fact]
        public void HoleFillTextureSynthesisFillsTheSelectionFromTheTexture()
        {
            // Large enough for patches at the default three pyramid levels
            var window = Window(96, 96, false, (x, y, c) => x >= 44 && x < 52 && y >= 44 && y < 52 ? 128 : x % 4 < 2 ? 60 : 200);
            window.Selection = new System.Drawing.Rectangle(44, 44, 8, 8);
            Assert.Equal(0, Run("Hole fill texture synthesis"));
            for (int y = 44; y < 52; y++)
                for (int x = 44; x < 52; x++)
                    Assert.True(Math.Abs(Pixel(window, x, y) - 128) > 40);
        }

        [Fact]
        public void DefaultScriptInvertsTheImage()
        {
            // The left half is 0 and the right half 255, so inverting swaps the two checked
            // pixels.
            var window = Window(4, 4, false, (x, y, c) => x < 2 ? 0 : 255);
            Assert.Equal(0, Run("Script"));
            Assert.Equal(255, Pixel(window, 0, 0));
            Assert.Equal(0, Pixel(window, 3, 0));
        }

        [Fact]
        public void RegisterImagesAlignsTheOtherWindow()
        {
            // A bright 220 block at x 12..23, y 10..19 sits on a 40 + 2x ramp. The second window
            // is the same scene moved by (3, 2). Before alignment, moved(14, 12) is scene(11, 10)
            // = 62, so the first assert only passes once it is inside the block again. Pixel (25,
            // 21) must fall on the ramp near 90. The menu item is expected to return 1 here.
            Func<int, int, int> scene = (x, y) => x >= 12 && x < 24 && y >= 10 && y < 20 ? 220 : 40 + x * 2;
            Window(40, 32, false, (x, y, c) => scene(x, y));
            var moved = Window(40, 32, false, (x, y, c) => scene(x - 3, y - 2));
            Assert.Equal(1, Run("Register images"));
            Assert.InRange(Pixel(moved, 14, 12), 200, 235);
            Assert.InRange(Pixel(moved, 25, 21), 40, 120);
        }

        [Fact]
        public void FileOpenLoadsAPfmAndOpensTheLaplacianDialogOnANewWindow()
        {
            var file = Path.Combine(Path.GetTempPath(), "plugin-test.pfm");
            using (var writer = new BinaryWriter(File.Create(file)))
            {
                // The PFM header is "Pf" for one channel, 6x4 pixels, and a negative scale, which
                // marks little-endian floats. Columns 0..2 hold 0.05 and columns 3..5 hold 4,
                // above the 0..1 range.
                writer.Write(System.Text.Encoding.ASCII.GetBytes("Pf\n6 4\n-1.0\n"));
                for (int i = 0; i < 24; i++)
                    writer.Write(i % 6 < 3 ? 0.05f : 4f);
            }
            string dialog = null;
            // The handler records the dialog title before accepting, so the test can check which
            // dialog the open started.
            Host.WhenDialogShows(f => { dialog = f.Text; f.AcceptButton.PerformClick(); });
            Assert.Equal(0, _host.OpenFile(file));
            Assert.StartsWith("Laplacian pyramid filter", dialog);
            var window = _host.Windows.Single();
            Assert.Equal(file, window.Name);
            Assert.Equal(6, window.Image.Width);
            // The image opened as a single window named by the file path. The brighter source
            // column must stay brighter after the filter.
            Assert.True(Pixel(window, 4, 1) > Pixel(window, 1, 1));
        }

        [Fact]
        public void TagPastTheMenuReturns6()
        {
            Window(4, 4, false, (x, y, c) => 0);
            _host.Active = _host.Windows[0];
            // Tags run from 0 to Count - 1, so Count is one past the last one. The expected return
            // for it is 6.
            Assert.Equal(6, _host.RunMenuItem(_host.MenuItems.Count));
        }

        static PlanarBitmap LocalContrast(IncreaseLocalContrastOperation op, Func<int, int, float> value)
        {
            var bitmap = new PlanarBitmap(1, 1f);
            // One 8x40 plane is filled from the function. Apply works on DstBitmap in place, and
            // the same bitmap is returned.
            bitmap[0].New(8, 40);
            bitmap[0].ProcessElementWise((x, y) => value(x, y));
            op.DstBitmap = bitmap;
            op.Apply();
            return bitmap;
        }

        [Fact]
        public void VerticalLocalContrastStretchesEachBandOfRowsOnItsOwn()
        {
            // Rows under 20 are 0.1 + 0.02x and the rest are 0.6 + 0.02x, so each band spans only
            // 0.14 over x = 0..7. Rows 5 and 35 lie well inside their bands. Both reach exactly
            // 0..1, so each band is stretched by its own minimum and maximum.
            var op = new IncreaseLocalContrastOperation { Operation = IncreaseLocalContrastOperation.OperationType.RGB_Vertical, LocalMinMaxFilterSize = 10 };
            var bitmap = LocalContrast(op, (x, y) => (y < 20 ? 0.1f : 0.6f) + x * 0.02f);
            Assert.Equal(0f, bitmap[0][0, 5], 3);
            Assert.Equal(1f, bitmap[0][7, 5], 3);
            Assert.Equal(0f, bitmap[0][0, 35], 3);
            Assert.Equal(1f, bitmap[0][7, 35], 3);
        }

        [Fact]
        public void ShadowGammaCorrectionBrightensOnlyTheShadowsOfTheStretch()
        {
            var op = new IncreaseLocalContrastOperation { Operation = IncreaseLocalContrastOperation.OperationType.RGB_Vertical, LocalMinMaxFilterSize = 100, GammaCorrectShadow = 0.5f };
            // The values run 0.2..0.48 over x = 0..7, so the stretch maps x to x/7. The checked
            // columns 2 and 6 become 2/7 and 6/7 before the shadow gamma.
            var bitmap = LocalContrast(op, (x, y) => 0.2f + x * 0.04f);
            // Stretched 2/7 becomes (4/7)^0.5 / 2, 6/7 stays
            Assert.Equal(0.378f, bitmap[0][2, 9], 3);
            Assert.Equal(6 / 7f, bitmap[0][6, 9], 3);
        }
    }
}
