using System;
using System.Runtime.InteropServices;
using IxriVia.ImageProcessing.Operations;

namespace IxriVia.ImageProcessing.ImageAnalyzerPlugins
{
    /// <summary>
    /// Converts between host image containers and PlanarBitmap
    /// </summary>
    public static class PluginTypes
    {
        /// <summary>
        /// Copies the container's pixels into dest, one plane per colour (red, green, blue) or one
        /// for grey and masks. A byte b becomes (b/255)^gamma, so dest has the given gamma.
        /// </summary>
        public static unsafe void Assign(PlanarBitmap dest, ImageContainer source, float gamma)
        {
            int bytesPerPixel = source.PixelFormat == ImageContainer.Format.Format24bppRgb ? 3 : 1;
            dest.New(source.Width, source.Height, bytesPerPixel, gamma);
            var gammaLUT = BitmapGammaLookup.CreateGammaLookupByteToFloat(1 / gamma);
            for (int p = 0; p < bytesPerPixel; p++)
                dest[p].SetPixels((byte*)source.Map, bytesPerPixel - 1 - p, bytesPerPixel, source.BytesPerLine, gammaLUT);
        }

        /// <summary>
        /// Writes source into the top left of the container, with the source's gamma. A grey source
        /// fills all three colours, a colour source written to a grey container is converted to grey.
        /// </summary>
        public static unsafe void AssignTo(PlanarBitmap source, ImageContainer dest)
        {
            if (source.Width > dest.Width || source.Height > dest.Height)
                throw new ArgumentException("The image is larger than its window");
            int bytesPerPixel = dest.PixelFormat == ImageContainer.Format.Format24bppRgb ? 3 : 1;
            var planes = bytesPerPixel == 1 && source.PlaneCount >= 3 ? new[] { source.ToGrayscalePlane(false, null) } : source.Planes;
            var roi = new ROI(0, source.Width - 1, 0, source.Height);
            for (int p = 0; p < bytesPerPixel; p++)
                planes[Math.Min(p, planes.Length - 1)].GetPixels((byte*)dest.Map, bytesPerPixel - 1 - p, bytesPerPixel, dest.BytesPerLine, roi, source.GammaLUT);
        }

        /// <summary>
        /// Allocates a container for source (24-bit colour, or 8-bit grey for a single plane, rows
        /// padded to 4 bytes) and fills it. Free it with FreeLocalImageContainer.
        /// </summary>
        public static void CreateLocalImageContainer(PlanarBitmap source, ref ImageContainer dest)
        {
            dest.Width = source.Width;
            dest.Height = source.Height;
            dest.PixelFormat = source.PlaneCount >= 3 ? ImageContainer.Format.Format24bppRgb : ImageContainer.Format.Format8bppIndexed;
            dest.BytesPerLine = (source.Width * (source.PlaneCount >= 3 ? 3 : 1) + 3) & ~3;
            dest.Map = Marshal.AllocHGlobal(dest.BytesPerLine * dest.Height);
            AssignTo(source, dest);
        }

        public static void FreeLocalImageContainer(ImageContainer container)
        {
            Marshal.FreeHGlobal(container.Map);
        }
    }
}
