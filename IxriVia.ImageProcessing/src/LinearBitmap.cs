/*
 * Abstract base whose protected width, height and size fields are set by subclasses; ToString
 * appends the dimensions to the type name.
 */
namespace IxriVia.ImageProcessing {
    public abstract class LinearBitmap {
        protected int _width;
        protected int _height;
        protected int _size;

        public int Width { get { return _width; } }
        public int Height { get { return _height; } }
        public int Size { get { return _size; } }

        public override string ToString() { return base.ToString() + " " + Width.ToString() + " x " + Height.ToString(); }
    }
}
