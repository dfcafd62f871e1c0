/*
 * Double-precision counterpart of BitmapPlane: a MatrixDouble sized width by height, with an [x,
 * y] indexer mapping to row y, column x.
 */
using IxriVia.Mathematics.LinearAlgebra;
using IxriVia.Utilities;

namespace IxriVia.ImageProcessing {
    public class BitmapPlaneDouble : MatrixDouble {
        public BitmapPlaneDouble() {}
        public BitmapPlaneDouble(int width, int height) : base(height, width) {}
        public BitmapPlaneDouble(BitmapPlane source) { Assign(source); }

        public int Width { get { return NCols; } }
        public int Height { get { return NRows; } }

        public void New(int width, int height) { base.New(height, width); }

        public double this[int x, int y] {
            get { return _elements[y, x]; }
            set { _elements[y, x] = value; }
        }
    }
}
