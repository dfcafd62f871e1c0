/*
 * Extension methods that each run one bitmap operation on a PlanarBitmap, setting it as DstBitmap
 * with no SrcBitmap, so the bitmap itself receives the result. ToGrayscalePlane instead returns a
 * plane, which may be the source plane when the caller allows it.
 */
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing.Operations
{
    public static class ColorExtensions
    {
        public static void SetGamma(this PlanarBitmap bitmap, float newGamma, bool updatePixels)
        {
            // An equal gamma skips the operation entirely, so no pixels are converted.
            if (newGamma == bitmap.Gamma) return;
            var setGamma = new SetGammaOperation()
            {
                DstBitmap = bitmap,
                NewGamma = newGamma,
                ConvertPixels = updatePixels
            };
            setGamma.Apply();
        }

        public static BitmapPlane ToGrayscalePlane(this PlanarBitmap bitmap, bool canReturnSource = false, BitmapPlanePool pool = null)
        {
            return ConvertToGrayscaleOperation.ConvertToGrayscale(bitmap, canReturnSource, pool);
        }

        public static void ConvertToGrayscale(this PlanarBitmap bitmap, bool flattenPlanes)
        {
            var convert = new ConvertToGrayscaleOperation()
                          {
                              DstBitmap = bitmap,
                              FlattenPlanes = flattenPlanes
                          };
            convert.Apply();
        }

        /// <summary>
        /// Only Saturation is set; every other setting of the operation keeps its default.
        /// </summary>
        public static void AdjustSaturation(this PlanarBitmap bitmap, float saturation)
        {
            var adjustSaturation = new SaturationOperation()
                                   {
                                       DstBitmap = bitmap,
                                       Saturation = saturation
                                   };
            adjustSaturation.Apply();
        }

        /// <summary>
        /// Uses the same SaturationOperation but sets only Vibrance, leaving Saturation at its
        /// default.
        /// </summary>
        public static void AdjustVibrance(this PlanarBitmap bitmap, float vibrance)
        {
            var adjustVibrance = new SaturationOperation()
                                 {
                                     DstBitmap = bitmap,
                                     Vibrance = vibrance
                                 };
            adjustVibrance.Apply();
        }

        public static void ApplyThreshold(this PlanarBitmap bitmap, float threshold)
        {
            var thr = new ThresholdOperation()
                      {
                          DstBitmap = bitmap,
                          Threshold = threshold
                      };
            thr.Apply();
        }
    }
}
