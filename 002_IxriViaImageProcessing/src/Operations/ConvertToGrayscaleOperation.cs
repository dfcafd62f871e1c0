using System;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Converts a colour image to grayscale.
    /// </summary>
    public class ConvertToGrayscaleOperation : BitmapOperation
    {
        public bool FlatternPlanes;

        public static BitmapPlane ConvertToGrayscale(PlanarBitmap bitmap, bool canReturnSource, BitmapPlanePool pool)
        {
            throw new NotImplementedException("stub");
        }

        public override void Apply()
        {
            throw new NotImplementedException("stub");
        }
    }
}
