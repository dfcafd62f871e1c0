namespace IxriVia.ImageProcessing
{
    /// <summary>
    /// A rectangular region of interest; Right and Bottom belong to the region, so (0, 9, 0, 4)
    /// is 10 x 5 pixels.
    /// </summary>
    public struct ROI
    {
        public int Left, Right, Top, Bottom;

        public ROI(int left, int right, int top, int bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }

        /// <summary>
        /// The region from (x1, y1) up to but not including (x2, y2).
        /// </summary>
        public static ROI Rectangle(int x1, int y1, int x2, int y2)
        {
            return new ROI(x1, x2 - 1, y1, y2 - 1);
        }

        public int Width { get { return Right - Left + 1; } }
        public int Height { get { return Bottom - Top + 1; } }

        public void Offset(int dx, int dy)
        {
            Left += dx;
            Right += dx;
            Top += dy;
            Bottom += dy;
        }
    }
}
