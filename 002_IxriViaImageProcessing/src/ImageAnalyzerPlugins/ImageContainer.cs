using System;
using System.Runtime.InteropServices;

namespace IxriVia.ImageProcessing.ImageAnalyzerPlugins
{
    /// <summary>
    /// Host image buffer: Map points at the pixel rows (or at a file name for a file-open request).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public unsafe struct ImageContainer
    {
        public enum Format
        {
            Byte,
            Mask,
            Format8bppIndexed,
        }

        public int Width;
        public int Height;
        public int BytesPerLine;
        public Format PixelFormat;
        public IntPtr Map;
        public void* Options;
    }
}
