using System;

namespace IxriVia.ImageProcessing
{
    /// <summary>
    /// Rectangular region of interest.
    /// </summary>
    public struct ROI
    {
        public int Left { get; set; }
        public int Right { get; set; }
        public int Top { get; set; }
        public int Bottom { get; set; }

        public ROI(int left, int right, int top, int bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }

        public static ROI Rectangle(int a, int b, int c, int d)
        {
            throw new NotImplementedException("stub");
        }

        public int Width { get { throw new NotImplementedException("stub"); } }
        public int Height { get { throw new NotImplementedException("stub"); } }

        public void Offset(int dx, int dy)
        {
            Left += dx;
            Right += dx;
            Top += dy;
            Bottom += dy;
        }
    }
}
