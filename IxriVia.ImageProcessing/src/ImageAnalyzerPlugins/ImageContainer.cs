using System;
using System.Runtime.InteropServices;

namespace IxriVia.ImageProcessing.ImageAnalyzerPlugins
{
    /// <summary>
    /// A host image buffer as passed between host and plugin. Map points to Height rows of
    /// BytesPerLine bytes; colour pixels are stored blue, green, red.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public unsafe struct ImageContainer
    {
        public enum Format
        {
            /// <summary>8-bit grey, one byte per pixel</summary>
            Format8bppIndexed,
            /// <summary>24-bit colour, blue, green, red</summary>
            Format24bppRgb,
            /// <summary>8-bit selection mask, one byte per pixel</summary>
            Mask,
            /// <summary>File open request: Map holds the ANSI file name instead of pixels</summary>
            Byte
        }

        public int Width;
        public int Height;
        public int BytesPerLine;
        public Format PixelFormat;
        public IntPtr Map;
        /// <summary>
        /// The window's 8-bit selection mask (Width bytes per line), or null when there is none.
        /// When the host starts the plugin itself (negative tag), the Map of the full image window.
        /// </summary>
        public void* Options;
    }
}
