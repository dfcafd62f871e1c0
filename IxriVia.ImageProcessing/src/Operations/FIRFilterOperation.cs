/*
 * Convolves each image plane with a kernel matrix, either through the extension methods or by
 * setting Kernel and calling Apply. ApplyToPlane picks a path per plane. Warp mode samples with
 * wrap-around indices. Otherwise it first tries the native FIRFilterCore, and if that cannot run
 * it filters in managed code: interior rows in parallel, then the four border strips with clamped
 * indices. Apply resets ExternalOpError first, so afterwards it holds the reason the native path
 * was skipped, or null.
 */
using System;
using IxriVia.Mathematics.LinearAlgebra;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using IxriVia.Mathematics;

namespace IxriVia.ImageProcessing.Operations
{
    public static class FIRFilterExtensions
    {
        public static void FIRFilter(this PlanarBitmap bitmap, MatrixFloat kernel)
        {
            // Only DstBitmap is set, so the base Apply moves the bitmap's data into a temporary
            // source and writes the filtered planes back into the same bitmap.
            new FIRFilterOperation { DstBitmap = bitmap, Kernel = kernel }.Apply();
        }

        public static void FIRFilter(this BitmapPlane plane, MatrixFloat kernel)
        {
            var op = new FIRFilterOperation { Kernel = kernel };
            var temp = new BitmapPlane(plane.Width , plane.Width);

            // ApplyToPlane re-creates temp at the source's width and height before filtering, so
            // temp ends up holding the result, and plane then takes it over.
            op.Apply(plane, temp);
            plane.TakeOver(temp);
        }

        public static void GaussSmooth(this PlanarBitmap bitmap, double sigma, EdgeHandling edgeHandlingMode = EdgeHandling.Clamp)
        {
            new GaussFilterOperation { EdgeHandlingMode = edgeHandlingMode, Sigma = sigma, DstBitmap = bitmap }.Apply();
        }

    }

    public partial class FIRFilterOperation : BitmapOperation
    {
        public MatrixFloat Kernel;
        public EdgeHandling EdgeHandlingMode;

        [DllImport("ImageProcessingAmp")]
        unsafe static extern IntPtr FIRFilterCore(float* src, float* dst, float* kernel, int width, int height, int kernelWidth, int kernelHeight);

        public string ExternalOpError { get; private set; }

        protected void ApplyToPlaneWarp(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            // Integer halves: a 5x5 kernel gives 2, so the window spans y-2..y+2, which is five
            // rows, the kernel's height.
            int halfSizeY = Kernel.NRows / 2;
            int halfSizeX = Kernel.NCols / 2;

            // for all pixels in the interior 
            Parallel.For(0, srcPlane.Height, (y) =>
            {
                // Each row task gets its own patch buffer, because rows run in parallel and a
                // shared buffer would be overwritten by other tasks.
                var patch = new float[Kernel.Length];
                for (int x = 0; x < srcPlane.Width; ++x)
                {
                    // get patch values
                    int j = 0;
                    // The patch is filled row by row, so patch[i] lines up with Kernel[i] in the
                    // dot product below.
                    for (int pj = y - halfSizeY; pj <= y + halfSizeY; ++pj)
                    {
                        int py = WrapIndex(pj, srcPlane.Height);
                        for (int pi = x - halfSizeX; pi <= x + halfSizeX; ++pi, ++j)
                        {
                            int px = WrapIndex(pi, srcPlane.Width);
                            patch[j] = srcPlane[px, py];
                        }
                    }

                    // elementwise product and sum.
                    float sum = 0;
                    for (int i = 0; i < Kernel.Length; ++i)
                        sum += Kernel[i] * patch[i];

                    // store value.
                    dstPlane[x, y] = sum;
                }
            });
        }

        /// <summary>
        /// Adds or subtracts size until the index is in range. With size 10: -2 gives 8, 11 gives
        /// 1, and -12 gives 8 after two additions.
        /// </summary>
        internal static int WrapIndex(int i, int size)
        {
            while (i < 0) i += size;
            while (i >= size) i -= size;
            return i;
        }

        unsafe protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            dstPlane.New(srcPlane.Width, srcPlane.Height);
            // The wrap-around path never tries the native library.
            if (EdgeHandlingMode == EdgeHandling.Warp)
            {
                ApplyToPlaneWarp(srcPlane, dstPlane);
                return;
            }

            // Call external library.
            if (ApplyToPlaneClampExternal(srcPlane, dstPlane)) return;

            int halfSizeY = Kernel.NRows / 2;
            int halfSizeX = Kernel.NCols / 2;

            // Using clamping/clipping, the main loop is clean and fast...
            Parallel.For(halfSizeY, dstPlane.Height - halfSizeY, y =>
            {
                // modified kernel region
                ApplyToPlaneClamp(srcPlane, dstPlane, ROI.Rectangle(halfSizeX, y, dstPlane.Width - halfSizeX, y + 1));
            });

            // ...There's no need to optimize the edge cases as they are so few pixels

            Parallel.Invoke(
                () => ApplyToPlaneClamp(srcPlane, dstPlane, ROI.Rectangle(0, 0, dstPlane.Width, halfSizeY)),
                () => ApplyToPlaneClamp(srcPlane, dstPlane, ROI.Rectangle(0, dstPlane.Height - halfSizeY, dstPlane.Width, dstPlane.Height)),
                () => ApplyToPlaneClamp(srcPlane, dstPlane, ROI.Rectangle(0, halfSizeY, halfSizeX, dstPlane.Height - halfSizeY)),
                () => ApplyToPlaneClamp(srcPlane, dstPlane, ROI.Rectangle(dstPlane.Width - halfSizeX, halfSizeY, dstPlane.Width, dstPlane.Height - halfSizeY))
                );
        }

        public override void Apply()
        {
            // Reset... This allows post-execution inspection of operation context/validity
            ExternalOpError = null;

            base.Apply();
        }

        public void Apply(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            // Reset... This allows post-execution inspection of operation context/validity
            ExternalOpError = null;

            ApplyToPlane(srcPlane, dstPlane);
        }

        /// <summary>
        /// Uses a fresh instance with the default EdgeHandlingMode, so any ExternalOpError it sets
        /// cannot be seen by the caller.
        /// </summary>
        public static void ApplyToPlane(BitmapPlane source, BitmapPlane dest, MatrixFloat Kernel)
        {
            var filter = new FIRFilterOperation() { Kernel = Kernel };
            filter.Apply(source, dest);
        }

        /// <summary>
        /// Filters the pixels of region (Right and Bottom included); kernel samples outside the
        /// plane read the nearest edge pixel.
        /// </summary>
        private void ApplyToPlaneClamp(BitmapPlane srcPlane, BitmapPlane dstPlane, ROI region)
        {
            int halfSizeY = Kernel.NRows / 2;
            int halfSizeX = Kernel.NCols / 2;
            for (int y = region.Top; y <= region.Bottom; ++y)
                for (int x = region.Left; x <= region.Right; ++x)
                {
                    // Kernel[r, c] weighs the pixel at (x - halfSizeX + c, y - halfSizeY + r), as
                    // in ApplyToPlaneWarp.
                    float sum = 0;
                    for (int r = 0; r < Kernel.NRows; ++r)
                    {
                        // Clamping repeats edge pixels. For example, at y=0 with halfSizeY=2, rows
                        // r=0 and r=1 read -2 and -1, both clamped to row 0.
                        int py = (y - halfSizeY + r).EnsureRange(0, srcPlane.Height - 1);
                        for (int c = 0; c < Kernel.NCols; ++c)
                            sum += Kernel[r, c] * srcPlane[(x - halfSizeX + c).EnsureRange(0, srcPlane.Width - 1), py];
                    }
                    dstPlane[x, y] = sum;
                }
        }

        /// <summary>
        /// Runs the native FIRFilterCore over the whole plane. False when it cannot run (no library,
        /// no device: ExternalOpError says why), and the caller then filters in managed code.
        /// </summary>
        private unsafe bool ApplyToPlaneClampExternal(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            // When AMP is disabled, the method returns false without setting ExternalOpError, so
            // it stays null.
            if (AMP.Status == AMPStatus.Disabled) return false;
            try
            {
                // The fixed statement pins the source, destination and kernel arrays, so the
                // native code's pointers stay valid for the whole call.
                fixed (float* src = &srcPlane.Elements[0, 0], dst = &dstPlane.Elements[0, 0], kernel = &Kernel.Elements[0, 0])
                    AMPNotSupported.ThrowIfFailed(FIRFilterCore(src, dst, kernel, srcPlane.Width, srcPlane.Height, Kernel.NCols, Kernel.NRows));
                return true;
            }
            catch (Exception ex) when (AMP.IsExternalFailure(ex))
            {
                // Only exceptions that AMP.IsExternalFailure accepts are caught here. Any other
                // exception propagates out of ApplyToPlane instead of falling back to managed
                // filtering.
                ExternalOpError = AMP.ExternalFailed(ex);
                return false;
            }
        }
    }
}
