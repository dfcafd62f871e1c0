using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Base of the operations that resize an image to NewWidth x NewHeight.
    /// </summary>
    public abstract class AbstractResizeOperation : BitmapOperation
    {
        public int NewWidth;
        public int NewHeight;
    }
}
