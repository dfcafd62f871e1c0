/*
 * Combines bitmaps pixel by pixel into a sum, a mean or a weighted sum. Each result starts as a
 * copy of the first bitmap, and the planes of the other bitmaps are added to it; the plane count
 * always comes from the first bitmap.
 */
using IxriVia.Mathematics.LinearAlgebra;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    public class CombineImagesOperation
    {
        public static PlanarBitmap Sum(PlanarBitmap[] source)
        {
            var sum = new PlanarBitmap(source[0]);
            for (var i = 0; i < sum.PlaneCount; i++)
            {
                for (var j = 1; j < source.Length; j++)
                {
                    sum[i].Add(source[j][i]);
                }
            }
            return sum;
        }

        public static PlanarBitmap Average(PlanarBitmap[] source)
        {
            var average = Sum(source);
            for (var i = 0; i < average.PlaneCount; i++)
            {
                // Four bitmaps give a factor of 0.25.
                average[i].Mult(1 / (float)source.Length);
            }
            return average;
        }

        /// <summary>
        /// The weights are used as given and are not normalised; for a mean they must add up to 1.
        /// </summary>
        public static PlanarBitmap WeightedAverage(PlanarBitmap[] source, float[] weights)
        {
            var sum = new PlanarBitmap(source[0]);
            Parallel.ForEach(sum.Planes, 
                p => p.Mult(weights[0]));
            // One scratch plane is reused for every scaled source plane, so the sources themselves
            // stay unchanged.
            var temp = new BitmapPlane();
            for (var i = 0; i < sum.PlaneCount; i++)
            {
                for (var j = 1; j < source.Length; j++)
                {
                    temp.Assign(source[j][i]);
                    temp.Mult(weights[j]);
                    sum[i].Add(temp);
                }
            }
            return sum;
        }
    }
}
