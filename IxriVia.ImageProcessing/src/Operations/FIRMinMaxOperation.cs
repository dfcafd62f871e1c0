using System;
using System.Threading.Tasks;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing.Operations
{
    #region Class FIRMinMaxOperation

    /// <summary>
    /// Separable min/max filter: it runs one horizontal pass and then one vertical pass through a
    /// temporary plane.
    /// </summary>
    public class FIRMinMaxOperation : BitmapOperation
    {
        public enum OperationType
        {
            Min,
            Max
        }

        public OperationType Operation;
        public float[] Kernel;

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            switch (Operation)
            {
                case OperationType.Min:
                    MinFilter(srcPlane, dstPlane, Kernel);
                    break;

                case OperationType.Max:
                    MaxFilter(srcPlane, dstPlane, Kernel);
                    break;

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Pixels within halfSize of the left or right edge are copied unchanged instead of
        /// filtered.
        /// </summary>
        private static void MinFilterHorizontal(BitmapPlane srcPlane, BitmapPlane dstPlane, float[] kernel)
        {
            //calculate half of the size of the kernel
            var halfSize = kernel.Length / 2;

            //iterate on all rows
            Parallel.For(
                0, dstPlane.Height, y =>
                {
                    // x is declared outside the loops so the edge-copy loop that follows carries
                    // on from where the centre loop stopped.
                    int x, i;

                    //copy row start
                    for (x = 0; x < halfSize; x++)
                        dstPlane[x, y] = srcPlane[x, y];

                    //copy row center
                    for (x = halfSize; x < srcPlane.Width - halfSize; x++)
                    {
                        //reset the value of the filtered pixel
                        var min = float.MaxValue;

                        //iterate on all other kernel items
                        for (i = 0; i < kernel.Length; i++)
                        {
                            //calculate neighbour pixel coordinate
                            var pos = x + i - halfSize;

                            // Pixels are compared against the running minimum; the kernel gives
                            // only the window width.
                            if (srcPlane[pos, y] > min)
                                continue;

                            min = srcPlane[pos, y];
                        }

                        //pixel smoothed
                        dstPlane[x, y] = min;
                    }
                    //copy row end
                    for (; x < srcPlane.Width; x++)
                        dstPlane[x, y] = srcPlane[x, y];
                });
        }

        /// <summary>
        /// The column counterpart of MinFilterHorizontal; rows within halfSize of the top or bottom
        /// are copied unchanged.
        /// </summary>
        private static void MinFilterVertical(BitmapPlane srcPlane, BitmapPlane dstPlane, float[] kernel)
        {
            //calculate half of the size of the kernel
            var halfSize = kernel.Length / 2;

            //iterate on all rows
            Parallel.For(
                0, dstPlane.Width, x =>
                {
                    int y, i;

                    //copy row start
                    for (y = 0; y < halfSize; y++)
                        dstPlane[x, y] = srcPlane[x, y];

                    //copy row center
                    for (y = halfSize; y < srcPlane.Height - halfSize; y++)
                    {
                        //reset the value of the filtered pixel
                        var min = float.MaxValue;

                        //iterate on all other kernel items
                        for (i = 0; i < kernel.Length; i++)
                        {
                            //calculate neighbour pixel coordinate
                            var pos = y + i - halfSize;

                            // The same pixel-versus-running-value test as in the horizontal pass.
                            if (srcPlane[x, pos] > min)
                                continue;

                            min = srcPlane[x, pos];
                        }

                        //pixel smoothed
                        dstPlane[x, y] = min;
                    }
                    //copy row end
                    for (; y < srcPlane.Height; y++)
                        dstPlane[x, y] = srcPlane[x, y];
                });
        }

        /// <summary>
        /// Min filter the source plane into the destination plane
        /// </summary>
        public static void MinFilter(BitmapPlane srcPlane, BitmapPlane dstPlane, float[] kernel)
        {
            // The temporary plane lets srcPlane and dstPlane be the same object: the source is
            // fully read before dstPlane.New runs.
            var tempPlane = new BitmapPlane(srcPlane.Width, srcPlane.Height);
            MinFilterHorizontal(srcPlane, tempPlane, kernel);
            dstPlane.New(srcPlane.Width, srcPlane.Height);
            MinFilterVertical(tempPlane, dstPlane, kernel);
        }

        /// <summary>
        /// Min filter the plane by itself
        /// </summary>
        public static void MinFilter(BitmapPlane plane, float[] kernel)
        {
            // This is safe in place only because MinFilter stages the data through its own
            // temporary plane.
            MinFilter(plane, plane, kernel);
        }

        /// <summary>
        /// Its structure mirrors MinFilterHorizontal, with the start value float.MinValue and the
        /// comparison reversed.
        /// </summary>
        private static void MaxFilterHorizontal(BitmapPlane srcPlane, BitmapPlane dstPlane, float[] kernel)
        {
            //calculate half of the size of the kernel
            var halfSize = kernel.Length / 2;

            //iterate on all rows
            Parallel.For(
                0, dstPlane.Height, y =>
                {
                    int x, i;

                    //copy row start
                    for (x = 0; x < halfSize; x++)
                        dstPlane[x, y] = srcPlane[x, y];

                    //copy row center
                    for (x = halfSize; x < srcPlane.Width - halfSize; x++)
                    {
                        //reset the value of the filtered pixel
                        var max = float.MinValue;

                        //iterate on all other kernel items
                        for (i = 0; i < kernel.Length; i++)
                        {
                            //calculate neighbour pixel coordinate
                            var pos = x + i - halfSize;

                            // This uses the same test as the min pass, reversed.
                            if (srcPlane[pos, y] < max)
                                continue;

                            max = srcPlane[pos, y];
                        }

                        //pixel smoothed
                        dstPlane[x, y] = max;
                    }
                    //copy row end
                    for (; x < srcPlane.Width; x++)
                        dstPlane[x, y] = srcPlane[x, y];
                });
        }

        /// <summary>
        /// The column pass that mirrors MaxFilterHorizontal.
        /// </summary>
        private static void MaxFilterVertical(BitmapPlane srcPlane, BitmapPlane dstPlane, float[] kernel)
        {
            //calculate half of the size of the kernel
            var halfSize = kernel.Length / 2;

            //iterate on all rows
            Parallel.For(
                0, dstPlane.Width, x =>
                {
                    int y, i;

                    //copy row start
                    for (y = 0; y < halfSize; y++)
                        dstPlane[x, y] = srcPlane[x, y];

                    //copy row center
                    for (y = halfSize; y < srcPlane.Height - halfSize; y++)
                    {
                        //reset the value of the filtered pixel
                        var max = float.MinValue;

                        //iterate on all other kernel items
                        for (i = 0; i < kernel.Length; i++)
                        {
                            //calculate neighbour pixel coordinate
                            var pos = y + i - halfSize;

                            if (srcPlane[x, pos] < max)
                                continue;

                            max = srcPlane[x, pos];
                        }

                        //pixel smoothed
                        dstPlane[x, y] = max;
                    }
                    //copy row end
                    for (; y < srcPlane.Height; y++)
                        dstPlane[x, y] = srcPlane[x, y];
                });
        }

        /// <summary>
        /// Max filter the source plane into the destination plane
        /// </summary>
        public static void MaxFilter(BitmapPlane srcPlane, BitmapPlane dstPlane, float[] kernel)
        {
            // Staging through the temporary plane keeps the in-place overload valid.
            var tempPlane = new BitmapPlane(srcPlane.Width, srcPlane.Height);
            MaxFilterHorizontal(srcPlane, tempPlane, kernel);
            dstPlane.New(srcPlane.Width, srcPlane.Height);
            MaxFilterVertical(tempPlane, dstPlane, kernel);
        }

        /// <summary>
        /// Max filter the plane by itself
        /// </summary>
        public static void MaxFilter(BitmapPlane plane, float[] kernel)
        {
            // The source and destination are the same plane; see the three-argument overload.
            MaxFilter(plane, plane, kernel);
        }
    }

    #endregion Class FIRMinMaxOperation
}
