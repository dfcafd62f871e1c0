/*
 * Holds one image channel as 16-bit integers in a [row, column] array, read through an [x, y]
 * indexer. Converting from a float BitmapPlane passes every pixel through a caller-supplied remap
 * with rows in parallel. So remap must handle concurrent calls, and any scaling or rounding is up
 * to it.
 */
using System;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing {
    public class BitmapPlaneInt16 {
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int NRows { get { return Height; } }
        public int NCols { get { return Width; } }
        public int Size { get { return Width * Height; } }

        protected short[,] _elements;
        public short[,] Elements { get { return _elements; }}

        public BitmapPlaneInt16(int width, int height) { New(width, height); }

        public BitmapPlaneInt16(BitmapPlane src, Func<float, short> remap) { Assign(src, remap); }

        public unsafe void Assign(BitmapPlane src, Func<float, short> remap) {
            New(src.Width, src.Height);
            Parallel.For(0, Height, y => {
                fixed (float* pSrc = &src.Elements[y, 0])
                fixed (short* pDst = &Elements[y, 0]) {
                    for (int x = 0; x < Width; x++) pDst[x] = remap(pSrc[x]);
                }
            });
        }

        public override string ToString() { return Width.ToString() + " x " + Height.ToString(); }

        /// <summary>
        /// Reallocates only when the size changes; a same-size call keeps the old values.
        /// </summary>
        public void New(int width, int height) {
            if (width != Width || height != Height) {
                Width = width;
                Height = height;
                _elements = new short[Height, Width];
            }
        }

        public short this[int x, int y] {
            get { return _elements[y, x]; }
            set { _elements[y, x] = value; }
        }
    }
}
