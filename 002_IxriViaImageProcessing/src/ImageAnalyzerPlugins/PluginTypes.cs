using System;

namespace IxriVia.ImageProcessing.ImageAnalyzerPlugins
{
    /// <summary>
    /// Conversion between host image containers and PlanarBitmap.
    /// </summary>
    public static class PluginTypes
    {
        public static void Assign(PlanarBitmap dest, ImageContainer source, float gamma)
        {
            throw new NotImplementedException("stub");
        }

        public static void AssignTo(PlanarBitmap source, ImageContainer dest)
        {
            throw new NotImplementedException("stub");
        }

        public static void CreateLocalImageContainer(PlanarBitmap source, ref ImageContainer dest)
        {
            throw new NotImplementedException("stub");
        }

        public static void FreeLocalImageContainer(ImageContainer container)
        {
            throw new NotImplementedException("stub");
        }
    }
}
