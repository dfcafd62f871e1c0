/*
 * Stores one image channel as a float matrix addressed [x, y], with x as the column and y as the
 * row. Planes can be resized through a BitmapPlanePool, and can be copied or moved together with
 * their Name. They can be composited onto one another at an offset clipped to both sizes, and
 * converted to and from interleaved byte or 16-bit buffers, optionally through tables from
 * BitmapGammaLookup. Most per-pixel loops split rows across Parallel.For, so remap, blend and
 * operation callbacks are called from several threads at once.
 */
using System;
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;
using System.Threading.Tasks;
using System.IO;

namespace IxriVia.ImageProcessing {
    public class BitmapPlane : MatrixFloat {
        public string Name;

        public BitmapPlane() {}
        /// <summary>
        /// The matrix takes rows before columns, so height is passed first; the indexer likewise
        /// reads _elements[y, x].
        /// </summary>
        public BitmapPlane(int width, int height) : base(height, width) {}
        public BitmapPlane(BitmapPlane source) { Assign(source); }

        public int Width { get { return NCols; } }
        public int Height { get { return NRows; } }

        public override string ToString() {
            return Name + " " + Width.ToString() + " x " + Height.ToString();
        }

        public void New(int width, int height) { base.New(height, width);}

        /// <summary>
        /// A null pool falls back to a plain New. With a pool, a buffer is taken over only when the
        /// size changes; a matching size keeps the existing pixels rather than clearing them.
        /// </summary>
        public void New(int width, int height, BitmapPlanePool pool) {
            if (pool == null) {
                New(width, height);
                return;
            }
            if (width != Width || height != Height) TakeOver(pool.Get(width, height));
        }

        /// <summary>
        /// Nothing is clamped here, so coordinates outside the plane raise the array's index
        /// exception; GetPixelSafe extends the edges instead.
        /// </summary>
        public float this[int x, int y] {
            get { return _elements[y, x]; }
            set { _elements[y, x] = value; }
        }

        /// <summary>
        /// Clamps each coordinate to the nearest edge, so reads past the border repeat the edge
        /// pixel: on a 4 x 4 plane, (-3, 5) reads (0, 3).
        /// </summary>
        public float GetPixelSafe(int x, int y) {
            if (x < 0) x = 0;
            if (x >= Width) x = Width - 1;
            if (y < 0) y = 0;
            if (y >= Height) y = Height - 1;
            return _elements[y, x];
        }

        /// <summary>
        /// After the matrix copy, Name follows a BitmapPlane source and is cleared for any other
        /// MatrixFloat.
        /// </summary>
        public override void Assign(MatrixFloat source) {
            base.Assign(source);
            BitmapPlane bitmapPlane = source as BitmapPlane;
            if (bitmapPlane == null) { Name = null; return; }
            Name = bitmapPlane.Name;
        }

        /// <summary>
        /// When the sizes differ, a non-empty current buffer is handed to a fresh wrapper via
        /// TakeOver and put back into the pool. Then a pooled buffer sized like source is taken
        /// over. The closing Assign copies the pixels and Name, and the pool is used only in this
        /// resize branch.
        /// </summary>
        public void Assign(BitmapPlane source, BitmapPlanePool pool) {
            if (Width != source.Width || Height != source.Height)  {
                if (Width > 0) {
                    BitmapPlane plane = new BitmapPlane();
                    plane.TakeOver(this);
                    pool.Put(plane);
                }
                TakeOver(pool.Get(source));
            }
            Assign(source as MatrixFloat);
        }

        /// <summary>
        /// Array.Copy widens each short to float without scaling, so a stored 1000 becomes 1000f.
        /// </summary>
        public void Assign(BitmapPlaneInt16 source) {
            Name = null;
            New(source.Width, source.Height);
            Array.Copy(source.Elements, Elements, Size);
        }

        public unsafe void Assign(BitmapPlaneInt16 src, Func<short, float> remap) {
            New(src.Width, src.Height);
            Parallel.For(0, Height, y => {
                fixed(short* pSrc = &src.Elements[y, 0])
                fixed(float* pDst = &Elements[y, 0]) {
                    for (int x = 0; x < Width; x++) pDst[x] = remap(pSrc[x]);
                }
            });
        }

        /// <summary>
        /// Name moves along with the buffer and is cleared on the source, so only the receiving
        /// plane keeps it.
        /// </summary>
        public override void TakeOver(MatrixFloat source) {
            base.TakeOver(source);
            BitmapPlane bitmapPlane = source as BitmapPlane;
            if (bitmapPlane == null) { Name = null; return; }
            Name = bitmapPlane.Name;
            bitmapPlane.Name = null;
        }

        public PlanarBitmap ToPlanarBitmap(int nPlanes, float gamma) {
            PlanarBitmap pb = new PlanarBitmap(nPlanes, gamma);
            for (int p = 0; p < nPlanes; p++) pb.Planes[p].Assign(this);
            return pb;
        }
        public PlanarBitmap ToPlanarBitmap(int nPlanes) { return ToPlanarBitmap(nPlanes, BitmapGammaLookup.DefaultMonitorGamma); }

        // -------------------------- Pixel copy -------------------
        /// <summary>
        /// Copy pixels from source plane into this plane
        /// </summary>
        /// <param name="source">Source plane</param>
        /// <param name="destX">X-coordinate of top-left corner in this plane. Can be negative</param>
        /// <param name="destY">Y-coordinate of top-left corner in this plane. Can be negative</param>
        public void Paste(MatrixFloat source, int destX = 0, int destY = 0) {
            // A negative offset clips the source instead. With destX = -3, a 10-wide source and a
            // 5-wide plane, skipX is 3, destX becomes 0, and width is min(7, 5) = 5. Nothing is
            // copied when either extent is zero or less.
            int skipX = Math.Max(-destX, 0);
            int skipY = Math.Max(-destY, 0);
            destX = Math.Max(destX, 0);
            destY = Math.Max(destY, 0);
            int width = Math.Min(source.NCols - skipX, Width - destX);
            if (width <= 0) return;
            int height = Math.Min(source.NRows - skipY, Height - destY);
            if (height <= 0) return;
            // Each row is a single Array.Copy over the flattened row-major arrays, so each offset
            // is row times row width plus column.
            for (int i = 0; i < height; i++) Array.Copy(
                source.Elements, (i + skipY) * source.NCols + skipX,
                _elements, (i + destY) * Width + destX, width);
        }

        /// <summary>
        /// Moves each destination pixel toward the source by the source alpha: dest 0.2, source 1
        /// and alpha 0.5 give 0.6. Offsets clip as in the plain Paste.
        /// </summary>
        public unsafe void Paste(BitmapPlane source, BitmapPlane sourceAlpha, int destX = 0, int destY = 0) {
            if (source.Width != sourceAlpha.Width || source.Height != sourceAlpha.Height)
                throw new Exception("source and alpha dimensions must match");
            int sourceX = Math.Max(-destX, 0);
            int sourceY = Math.Max(-destY, 0);
            destX = Math.Max(destX, 0);
            destY = Math.Max(destY, 0);
            int destWidth = Math.Min(source.NCols - sourceX, Width - destX);
            if (destWidth <= 0) return;
            int destHeight = Math.Min(source.NRows - sourceY, Height - destY);
            if (destHeight <= 0) return;
            Parallel.For(0, destHeight, y => {
                fixed (float* pSrcT = &source.Elements[y + sourceY, sourceX])
                fixed (float* pSrcA = &sourceAlpha.Elements[y + sourceY, sourceX])
                fixed (float* pDestT = &Elements[y + destY, destX]) {
                    for (int x = 0; x < destWidth; x++) {
                        float t = pDestT[x];
                        pDestT[x] = t + (pSrcT[x] - t) * pSrcA[x];
                    }
                }
            });
        }

        /// <summary>
        /// Composites source over a destination that has its own alpha. The output alpha is aS +
        /// aD(1 - aS), and the colour is the alpha-weighted mix divided by it; aS 0.5, aD 1, source
        /// 1 and dest 0 give 0.5. destAlpha is read but never written here, so PasteAlpha must run
        /// on it after this call, not before.
        /// </summary>
        public unsafe void Paste(BitmapPlane source, BitmapPlane sourceAlpha, BitmapPlane destAlpha, int destX, int destY) {
            if (source.Width != sourceAlpha.Width || source.Height != sourceAlpha.Height)
                throw new Exception("source and alpha dimensions must match");
            if (Width != destAlpha.Width || Height != destAlpha.Height)
                throw new Exception("Destination and alpha dimensions must match");
            int sourceX = Math.Max(-destX, 0);
            int sourceY = Math.Max(-destY, 0);
            destX = Math.Max(destX, 0);
            destY = Math.Max(destY, 0);
            int destWidth = Math.Min(source.NCols - sourceX, Width - destX);
            if (destWidth <= 0) return;
            int destHeight = Math.Min(source.NRows - sourceY, Height - destY);
            if (destHeight <= 0) return;
            Parallel.For(0, destHeight, y => {
                fixed (float* pSrcT = &source.Elements[y + sourceY, sourceX])
                fixed (float* pSrcA = &sourceAlpha.Elements[y + sourceY, sourceX])
                fixed (float* pDestT = &Elements[y + destY, destX])
                fixed (float* pDestA = &destAlpha.Elements[y + destY, destX]) {
                    for (int x = 0; x < destWidth; x++) {
                        float d_out_a = pSrcA[x] + pDestA[x] * (1 - pSrcA[x]);
                        // Where both alphas are 0 the output alpha is 0, so the colour is left as
                        // it was instead of being divided by zero.
                        if (d_out_a > 0) 
                            pDestT[x] = (pSrcT[x] * pSrcA[x] + pDestT[x] * pDestA[x] * (1 - pSrcA[x])) / d_out_a;
                    }
                }
            });
        }

        /// <summary>
        /// Treats this plane as an alpha channel and combines sourceAlpha over it as aS + aD(1 -
        /// aS); 0.5 over 0.5 gives 0.75.
        /// </summary>
        public unsafe void PasteAlpha(BitmapPlane sourceAlpha, int destX = 0, int destY = 0) {
            int sourceX = Math.Max(-destX, 0);
            int sourceY = Math.Max(-destY, 0);
            destX = Math.Max(destX, 0);
            destY = Math.Max(destY, 0);
            int destWidth = Math.Min(sourceAlpha.NCols - sourceX, Width - destX);
            if (destWidth <= 0) return;
            int destHeight = Math.Min(sourceAlpha.NRows - sourceY, Height - destY);
            if (destHeight <= 0) return;
            Parallel.For(0, destHeight, y => {
                fixed (float* pAlpha = &sourceAlpha.Elements[y + sourceY, sourceX])
                fixed (float* pDest = &Elements[y + destY, destX])
                    for (int x = 0; x < destWidth; x++) pDest[x] = pAlpha[x] + pDest[x] * (1 - pAlpha[x]);
            });
        }

        /// <summary>
        /// Blend a rectangular area of the source into this plane applying a blending function to existing pixels
        /// <para>Signature of blending function: f(thisPixel, sourcePixel)</para>
        /// </summary>
        public unsafe void Paste(MatrixFloat source, int destX, int destY, Func<float, float, float> blendOperation) {
            // The existing pixel is passed first, so (d, s) => d * s multiplies and (d, s) =>
            // Math.Max(d, s) keeps the larger value.
            int sourceX = Math.Max(-destX, 0);
            int sourceY = Math.Max(-destY, 0);
            destX = Math.Max(destX, 0);
            destY = Math.Max(destY, 0);
            int destWidth = Math.Min(source.NCols - sourceX, Width - destX);
            if (destWidth <= 0) return;
            int destHeight = Math.Min(source.NRows - sourceY, Height - destY);
            if (destHeight <= 0) return;
            Parallel.For(0, destHeight, y => {
                fixed (float* pSrc = &source.Elements[y + sourceY, sourceX])
                fixed (float* pDest = &Elements[y + destY, destX]) {
                    for (int x = 0; x < destWidth; x++) pDest[x] = blendOperation(pDest[x], pSrc[x]);
                }
            });
        }

        /// <summary>
        /// Writes one byte per pixel, dstBytesPerPixel apart, and leaves the other bytes of each
        /// destination pixel untouched, so dstOffset picks the byte that is filled. Values are
        /// clamped and truncated: 0.999 gives 254, and only 1 or more gives 255.
        /// </summary>
        public unsafe void GetPixels(byte* dest, int dstOffset, int dstBytesPerPixel, int dstBytesPerLine, ROI srcRect) {
            Parallel.For(srcRect.Top, srcRect.Bottom, y => {
                // j starts one pixel before srcRect.Left and advances before each write, so the
                // first byte lands at dstOffset + y * dstBytesPerLine + Left * dstBytesPerPixel.
                // Rows use the absolute y.
                int j = dstOffset + y*dstBytesPerLine + dstBytesPerPixel*(srcRect.Left - 1);
                for (int x = srcRect.Left; x <= srcRect.Right; x++) {
                    float value = this[x, y];
                    j += dstBytesPerPixel;
                    if (value <= 0) dest[j] = 0;
                    else if (value >= 1) {
                        dest[j] = 255;
                    }
                    else {
                        dest[j] = (byte) (value*255);
                    }
                }
            });
        }

        public unsafe void GetPixels(byte* dest, int dstOffset, int dstBytesPerPixel, int dstBytesPerLine, ROI srcRect, byte[] gammaLUT) {
            Parallel.For(srcRect.Top, srcRect.Bottom, y => {
                int j = dstOffset + y*dstBytesPerLine + dstBytesPerPixel*(srcRect.Left - 1);
                for (int x = srcRect.Left; x <= srcRect.Right; x++) {
                    // Scales the value to an index and clamps it to 0..100000, so the table needs
                    // the 100001 entries that CreateGammaLookupFloatToByte makes; 0.5 reads entry
                    // 50000.
                    int value = (int) (this[x, y] * BitmapGammaLookup.FloatGammaLUTMax);
                    value = gammaLUT[value < 0 ? 0 : (value > BitmapGammaLookup.FloatGammaLUTMax ? BitmapGammaLookup.FloatGammaLUTMax : value)];
                    dest[j += dstBytesPerPixel] = (byte) (value);
                }
            });
        }

        /// <summary>
        /// Raises each value to 1/gamma, scales it by max and rounds: gamma 1 and value 0.5 give
        /// 32768 with the default max. The line stride arrives in bytes and is halved to words,
        /// while the offset and pixel step are already in words.
        /// </summary>
        public unsafe void GetPixels(ushort* dest, int dstOffset, int dstWordsPerPixel, int dstBytesPerLine, ROI srcRect, float gamma, ushort max = ushort.MaxValue) {
            gamma = 1/gamma;
            dstBytesPerLine /= 2;
            Parallel.For(srcRect.Top, srcRect.Bottom, y => {
                int j = dstOffset + y*dstBytesPerLine + dstWordsPerPixel*(srcRect.Left - 1);
                for (int x = srcRect.Left; x <= srcRect.Right; x++) {
                    dest[(j += dstWordsPerPixel)] = (ushort)(Math.Pow(this[x, y], gamma) * max + .5);
                }
            });
        }

        /// <summary>
        /// Nearest-neighbour enlargement: each source pixel fills a scaleFactor x scaleFactor block
        /// at scaled absolute coordinates. With factor 2, source pixel (3, 1) covers destination
        /// columns 6..7 of rows 2..3.
        /// </summary>
        public unsafe void GetPixelsIncrease(byte* dest, int dstOffset, int dstBytesPerPixel, int dstBytesPerLine, ROI srcRect, int scaleFactor, byte[] gammaLUT) {
            Parallel.For(srcRect.Top, srcRect.Bottom, y => {
                for (int y2 = 0; y2 < scaleFactor; y2++) {
                    int j = dstOffset + (y*scaleFactor + y2)*dstBytesPerLine + dstBytesPerPixel*(srcRect.Left*scaleFactor - 1);
                    for (int x = srcRect.Left; x <= srcRect.Right; x++) {
                        int value = (int) (this[x, y] * BitmapGammaLookup.FloatGammaLUTMax);
                        value = gammaLUT[value < 0 ? 0 : (value > BitmapGammaLookup.FloatGammaLUTMax ? BitmapGammaLookup.FloatGammaLUTMax : value)];
                        for (int x2 = 0; x2 < scaleFactor; x2++) {
                            dest[j += dstBytesPerPixel] = (byte) (value);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Averages each reduceFactor-square cell; e.g. factor 2 sums four pixels and scales by
        /// 100000/4, so the mean is placed straight onto the lookup index. Partial cells at the
        /// right and bottom edges are dropped.
        /// </summary>
        public unsafe void GetPixelsReduce(byte* dest, int dstOffset, int dstBytesPerPixel, int dstBytesPerLine, ROI srcRect, int reduceFactor, byte[] gammaLUT) {
            int dstWidth = srcRect.Width / reduceFactor;
            int dstHeight = srcRect.Height / reduceFactor;
            float srcScaling = BitmapGammaLookup.FloatGammaLUTMax / (float)(reduceFactor * reduceFactor);
            Parallel.For(0, dstHeight, yo => {
                // Output rows start at dstOffset + yo * dstBytesPerLine whatever srcRect's
                // position is, so the reduced image is written from the buffer's top-left corner.
                int j = dstOffset + yo * dstBytesPerLine - dstBytesPerPixel;
                for (int x = 0; x < dstWidth; x++) {
                    float cellSum = 0;
                    for (int y = 0; y < reduceFactor; y++)
                        for (int x2 = 0; x2 < reduceFactor; x2++) cellSum += this[srcRect.Left + x * reduceFactor + x2, srcRect.Top + yo * reduceFactor + y];
                    cellSum = cellSum * srcScaling;
                    int value = cellSum < 0 ? 0 : (cellSum > BitmapGammaLookup.FloatGammaLUTMax ? BitmapGammaLookup.FloatGammaLUTMax : (int)cellSum);
                    dest[j += dstBytesPerPixel] = gammaLUT[value];
                }
            });
        }

        /// <summary>
        /// Fills the whole plane at its current size, so the plane must be sized first. Each byte
        /// becomes byte / 255, so 128 gives about 0.502, and srcOffset picks which byte of each
        /// pixel is read.
        /// </summary>
        public unsafe void SetPixels(byte* source, int srcOffset, int srcBytesPerPixel, int srcBytesPerLine) {
            Parallel.For(0, Height, y => {
                int j = srcOffset + y * srcBytesPerLine; 
                for (int x = 0; x < Width; x++) {
                    this[x, y] = source[j] / 255f;
                    j += srcBytesPerPixel;
                }
            });
        }
        /// <summary>
        /// Each byte indexes gammaLUT directly, so the table needs 256 entries, as
        /// CreateGammaLookupByteToFloat builds.
        /// </summary>
        public unsafe void SetPixels(byte* source, int srcOffset, int srcBytesPerPixel, int srcBytesPerLine, float[] gammaLUT) {
            Parallel.For(0, Height, y => {
                fixed (float* pGammaLUT = gammaLUT) {
                    int j = srcOffset + y * srcBytesPerLine;
                    for (int x = 0; x < Width; x++) {
                        this[x, y] = pGammaLUT[source[j]];
                        j += srcBytesPerPixel;
                    }
                }
            });
        }
        /// <summary>
        /// Each word is multiplied by valueScale, so 1f / 65535 maps the full 16-bit range onto
        /// 0..1; here offsets and strides are counted in words.
        /// </summary>
        public unsafe void SetPixels(ushort* source, int srcOffset, int srcWordsPerPixel, int srcWordsPerLine, float valueScale) {
            Parallel.For(0, Height, y => {
                int j = srcOffset + y * srcWordsPerLine;
                for (int x = 0; x < Width; x++) {
                    this[x, y] = source[j] * valueScale;
                    j += srcWordsPerPixel;
                }
            });
        }
        /// <summary>
        /// Words index gammaLUT directly, so the table must cover the largest value present, up to
        /// the 65536 entries that CreateGammaLookupRangeToFloat(gamma, 0x10000) gives.
        /// </summary>
        public unsafe void SetPixels(ushort* source, int srcOffset, int srcWordsPerPixel, int srcWordsPerLine, float[] gammaLUT) {
            Parallel.For(0, Height, y => {
                fixed (float* pGammaLUT = gammaLUT)
                    for (int x = 0; x < Width; x++) 
                            this[x, y] = pGammaLUT[source[srcOffset + y * srcWordsPerLine + x * srcWordsPerPixel]];
            });
        }

        /// <summary>
        /// Each pixel is overwritten with operation(x, y), and its old value is not passed in.
        /// </summary>
        public unsafe void ProcessElementWise(Func<int, int, float> operation) {
            Parallel.For(0, Height, y => {
                fixed(float* pElement = &_elements[y, 0])
                    for (int x = 0; x < Width; x++) pElement[x] = operation(x, y);
            });
        }

        /// <summary>
        /// A .map extension uses the matrix's own save; any other name goes through a one-plane
        /// PlanarBitmap built with gamma 1.
        /// </summary>
        public void SaveToFile(string fileName) {
            if (Path.GetExtension(fileName).ToLowerInvariant() == ".map") { base.SaveToFile(fileName); return; }
            PlanarBitmap pb = new PlanarBitmap(this, 1f);
            pb.SaveToFile(fileName);
        }
    }
}
