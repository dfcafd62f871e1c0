using System.Threading.Tasks;
using System;

namespace IxriVia.ImageProcessing.Operations
{
    public static class IIRFilterExtensions
    {
        /// <summary>
        /// Smooths a bitmap using a split-pass, bipolar infinite impulse response filter.
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="filterSize"></param>
        public static void IIRSmooth(this PlanarBitmap bitmap, float filterSize)
        {
            new IIRSmoothOperation { DstBitmap = bitmap, FilterSize = filterSize }.Apply();
        }

        public static void IIRSmooth(this BitmapPlane plane, float filterSize)
        {
            IIRSmoothOperation.Apply(plane, filterSize);
        }

        /// <summary>
        /// Applies a highpass response with the IIR filter. FilterSize controls the frequency cutoff.
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="filterSize"></param>
        /// <param name="scale"></param>
        /// <param name="bias"></param>
        public static void IIRHighpass(this PlanarBitmap bitmap, float filterSize, float scale, float bias)
        {
            new IIRHighpassOperation { DstBitmap = bitmap, FilterSize = filterSize, Scale = scale, Bias = bias }.Apply();
        }

        public static void IIRHighpass(this BitmapPlane plane, float filterSize, float scale, float bias)
        {
            // Runs on this single plane in place.
            new IIRHighpassOperation { FilterSize = filterSize, Scale = scale, Bias = bias }.Apply(plane);
        }

        /// <summary>
        /// Applies a highpass filter and adds it back to the original signal, to increase the perceved sharpness, with artifacts.
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="filterStrength"></param>
        /// <param name="filterSize"></param>
        public static void IIRSharpen(this PlanarBitmap bitmap, float filterStrength, float filterSize)
        {
            new IIRSharpenOperation { DstBitmap = bitmap, FilterStrength = filterStrength, FilterSize = filterSize }.Apply();
        }


    }


    /// <summary>
    /// Approximates the results of convolution with a Gaussian filter(comparable to GaussBlur in photoshop) using a recursive IIR filter
    /// </summary>
    public class IIRSmoothOperation : InPlaceBitmapOperation
    {
        /// <summary>
        /// srcPlane is ignored; the in-place base passes the same plane for both arguments.
        /// </summary>
        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane plane)
        {
            Apply(plane, FilterSize);
        }

        public static void Apply(BitmapPlane plane, float filterSize)
        {
            // Zero leaves the plane unchanged.
            if (filterSize == 0) return;

            // A quarter of the size becomes the recursion coefficient. FilterSize 10 gives 2.5 and
            // scale 1/3.5, about 0.286.
            filterSize = filterSize / 4f;
            float scale = 1.0f / (1.0f + filterSize);

            // Horizontal blurring
            Parallel.For(0, plane.Height, (y) =>
            {
                // Causal direction (left to right) and down-scale
                for (int x = 1; x < plane.Width; x++)
                    plane[x, y] = (plane[x, y] + plane[x - 1, y] * filterSize) * scale;

                // Anti-causal direction (right to left) and down-scale
                for (int x = plane.Width - 2; x >= 0; x--)
                    plane[x, y] = (plane[x, y] + (plane[x + 1, y] * filterSize)) * scale;
            });

            // Vertical blurring
            Parallel.For(0, plane.Width, (x) =>
            {
                // Causal direction (top to bottom) and down-scale
                for (int y = 1; y < plane.Height; y++)
                    plane[x, y] = (plane[x, y] + plane[x, y - 1] * filterSize) * scale;

                // Anti-causal direction (bottom to top) and down-scale
                for (int y = plane.Height - 2; y >= 0; y--)
                    plane[x, y] = (plane[x, y] + (plane[x, y + 1] * filterSize)) * scale;
            });
        }

        public void Apply(BitmapPlane plane)
        {
            ApplyToPlane(plane, plane);
        }

        public float FilterSize = 10;
    }

    /// <summary>
    /// Applies a highpass response with the IIR filter. FilterSize controls the frequency cutoff.
    /// </summary>
    public class IIRHighpassOperation : InPlaceBitmapOperation
    {
        /// <summary>
        /// When set, the vertical workspace is cloned from and returned to this pool instead of
        /// being allocated.
        /// </summary>
        public BitmapPlanePool Pool;        // Use this pool instead of creating a new BitmapPlane.

        /// <summary>
        /// Entry point for horizontal blurring. Only changes the horizontal distribution of information.
        /// </summary>
        /// <param name="plane"></param>
        public static void ApplyHorizontal(BitmapPlane plane, float filterSize)
        {
            // filterSize here is the coefficient passed by the caller, already divided by 4 in
            // ApplyToPlane.
            float scale = 1.0f / (1.0f + filterSize);
            var width = plane.Width;

            // For all rows...
            Parallel.For(0, plane.Height, (y) =>
            {
                // state carries the recursion along the row, starting from the first pixel's
                // value.
                float state = plane[0, y];
                for (int x = 0; x < width; x++)
                {
                    float value = plane[x, y];
                    // The pixel is replaced by its difference from the state, a running smooth of
                    // the row as in IIRSmooth.
                    plane[x, y] = value - state;
                    state = (value + filterSize * state) * scale;
                }
                // The last sample is forced to zero, so the backward recursion below starts from a
                // zero state. width must be at least 1.
                plane[width - 1, y] = 0.0f;

                state = plane[width - 1, y];
                for (int x = width - 2; x >= 0; x--)
                {
                    float value = plane[x, y] - state;
                    state = (plane[x, y] + filterSize * state) * scale;

                    // Only the backward pass scales its output.
                    plane[x, y] = value * scale;
                }
            });

        }

        /// <summary>
        /// Entry point for vertical blurring. Only changes the vertical distribution of information.
        /// </summary>
        /// <param name="plane"></param>
        public static void ApplyVertical(BitmapPlane plane, float filterSize)
        {
            float scale = 1.0f / (1.0f + filterSize);
            var width = plane.Width;
            var height = plane.Height;
            // Columns are independent, so each runs as its own task. height must be at least 1.
            Parallel.For(0, plane.Width, (x) =>
            {
                float state = plane[x, 0];
                for (int y = 0; y < height; y++)
                {
                    float value = plane[x, y];
                    plane[x, y] = value - state;
                    state = (value + filterSize * state) * scale;
                }
                // The bottom sample is zeroed for the same reason as the last column in
                // ApplyHorizontal.
                plane[x, height - 1] = 0.0f;
                state = plane[x, height - 1];

                for (int y = height - 2; y >= 0; y--)
                {
                    float value = plane[x, y] - state;
                    state = (plane[x, y] + filterSize * state) * scale;

                    plane[x, y] = value * scale;
                }
            });
        }

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane plane)
        {
            // Fills with Bias alone and skips the divisions below, which would divide by zero at
            // FilterSize 0.
            if (FilterSize == 0)             // No filtering => just set the mean.
            {
                plane.Fill(Bias);
                return;
            }

            float filterSize = FilterSize / 4f;

            // The vertical in-place filter damages the source plane. We could create a new copy, but a workspace is a workspace...
            BitmapPlane vertPlane = Pool != null ? Pool.Clone(plane) : new BitmapPlane(plane);

            // Split horizontal and vertical filtering
            Parallel.Invoke(
                () => { ApplyHorizontal(plane, filterSize); },
                () => { ApplyVertical(vertPlane, filterSize); }
                );

            // Combine images
            plane.Add(vertPlane);
            // The pooled plane goes back only after its content has been added.
            if (Pool != null) Pool.Put(vertPlane);

            // Scale result...
            filterSize = FilterSize / 2;
            plane.Mult(Scale * (1 + filterSize) / (filterSize * filterSize));

            // Apply bias...
            plane.Add(Bias);
        }

        /// <summary>
        /// Perform the operation in-place on a single channel/plane.
        /// </summary>
        /// <param name="plane"></param>
        public void Apply(BitmapPlane plane)
        {
            ApplyToPlane(plane, plane);
        }

        public float FilterSize = 10;
        public float Scale = 1;
        public float Bias;
    }

    /// <summary>
    /// Applies a minimum or maximum morphological filter using recursive horizontal and vertical passes.
    /// </summary>
    public class IIRMinMaxOperation : InPlaceBitmapOperation
    {
        /// <summary>
        /// Type of IIR morphological operation
        /// </summary>
        public enum OperationType { Min, Max }

        /// <summary>
        /// Neighborhood size of the IIR operation.
        /// </summary>
        public float FilterSize = 100;

        /// <summary>
        /// Type of filter. 
        /// </summary>
        public OperationType Operation;

        /// <summary>
        /// Optional boolean mask to define edge locations. 
        /// </summary>
        public BitmapPlane EdgePlane;

        /// <summary>
        /// Works in place on dstPlane; srcPlane is not read.
        /// </summary>
        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            switch (Operation)
            {
                case OperationType.Min:
                    if (EdgePlane == null)
                        MinFilter(dstPlane, FilterSize);
                    else
                        MinFilter(dstPlane, EdgePlane, FilterSize);
                    break;

                case OperationType.Max:
                    if (EdgePlane == null)
                        MaxFilter(dstPlane, FilterSize);
                    else
                        MaxFilter(dstPlane, EdgePlane, FilterSize);
                    break;

                default:
                    // Any value outside Min and Max throws.
                    throw new NotImplementedException();

            }
        }
        /// <summary>
        /// Replaces all pixels with the minimum value in the neighborhood of the filter size.
        /// </summary>
        /// <param name="plane"></param>
        /// <param name="filterSize"></param>
        public static void MinFilter(BitmapPlane plane, float filterSize)
        {
            // A size of zero or less leaves the plane unchanged.
            if (filterSize <= 0) return;

            filterSize = filterSize / 4f;
            float scale = 1.0f / (1.0f + filterSize);

            // Filter horizontally and vertically...
            for (int steps = 0; steps < 2; steps++)
            {
                // Horizontal pass
                Parallel.For(0, plane.Height, (y) =>
                {
                    // Causal direction (left to right)
                    for (int x = 1; x < plane.Width; x++)
                        plane[x, y] = Math.Min((plane[x, y] + plane[x - 1, y] * filterSize) * scale, plane[x, y]);

                    // Anti-causal direction (right to left)
                    for (int x = plane.Width - 2; x >= 0; x--)
                        plane[x, y] = Math.Min((plane[x, y] + plane[x + 1, y] * filterSize) * scale, plane[x, y]);
                });

                // Vertical pass
                Parallel.For(0, plane.Width, (x) =>
                {
                    // Causal direction (top to bottom)
                    for (int y = 1; y < plane.Height; y++)
                        plane[x, y] = Math.Min((plane[x, y] + plane[x, y - 1] * filterSize) * scale, plane[x, y]);

                    // Anti-causal direction (bottom to top)
                    for (int y = plane.Height - 2; y >= 0; y--)
                        plane[x, y] = Math.Min((plane[x, y] + plane[x, y + 1] * filterSize) * scale, plane[x, y]);
                });
            }
        }

        /// <summary>
        /// Replaces all pixels with the maximum value in the neighborhood of the filter size.
        /// </summary>
        /// <param name="plane"></param>
        /// <param name="filterSize"></param>
        public static void MaxFilter(BitmapPlane plane, float filterSize)
        {
            // A size of zero or less leaves the plane unchanged.
            if (filterSize <= 0) return;

            filterSize = filterSize / 4f;
            float scale = 1.0f / (1.0f + filterSize);

            // Filter horizontally and vertically...
            for (int steps = 0; steps < 2; steps++)
            {
                // Horizontal pass
                Parallel.For(0, plane.Height, (y) =>
                {
                    // Causal direction (left to right)
                    for (int x = 1; x < plane.Width; x++)
                        plane[x, y] = Math.Max((plane[x, y] + plane[x - 1, y] * filterSize) * scale, plane[x, y]);

                    // Anti-causal direction (right to left)
                    for (int x = plane.Width - 2; x >= 0; x--)
                        plane[x, y] = Math.Max((plane[x, y] + plane[x + 1, y] * filterSize) * scale, plane[x, y]);
                });

                // Vertical pass
                Parallel.For(0, plane.Width, (x) =>
                {
                    // Causal direction (top to bottom)
                    for (int y = 1; y < plane.Height; y++)
                        plane[x, y] = Math.Max((plane[x, y] + plane[x, y - 1] * filterSize) * scale, plane[x, y]);

                    // Anti-causal direction (bottom to top)
                    for (int y = plane.Height - 2; y >= 0; y--)
                        plane[x, y] = Math.Max((plane[x, y] + plane[x, y + 1] * filterSize) * scale, plane[x, y]);
                });
            }
        }

        /// <summary>
        /// Replaces all pixels with the minimum value in the neighborhood of the filter size. Obeys an edge plane that disallows propagation around inside of objects.
        /// </summary>
        /// <param name="plane"></param>
        /// <param name="filterSize"></param>
        public static void MinFilter(BitmapPlane plane, BitmapPlane edgePlane, float filterSize)
        {
            // If the filter size is infinite, fill the plane with its minimum value.
            if (float.IsInfinity(filterSize))
            {
                plane.Fill(plane.Min());
                return;
            }

            // If no edge plane is specified, use the edge-less implementation.
            if (edgePlane == null)
            {
                MinFilter(plane, filterSize);
                return;
            }

            filterSize = filterSize / 20f;

            // Filter horizontally and vertically...
            for (int iterations = 0; iterations < 8; iterations++)
            {
                // Horizontal pass
                Parallel.For(0, plane.Height, (y) =>
                {
                    // Causal direction (left to right)
                    for (int x = 1; x < plane.Width; x++)
                        if (edgePlane[x, y] == 0)
                            plane[x, y] = Math.Min(plane[x - 1, y], plane[x, y]);

                    // Anti-causal direction (right to left)
                    for (int x = plane.Width - 2; x >= 0; x--)
                        if (edgePlane[x, y] == 0)
                            plane[x, y] = Math.Min(plane[x + 1, y], plane[x, y]);
                });

                // Vertical pass
                Parallel.For(0, plane.Width, (x) =>
                {
                    // Causal direction (top to bottom)
                    for (int y = 1; y < plane.Height; y++)
                        if (edgePlane[x, y] == 0)
                            plane[x, y] = Math.Min(plane[x, y - 1], plane[x, y]);

                    // Anti-causal direction (bottom to top)
                    for (int y = plane.Height - 2; y >= 0; y--)
                        if (edgePlane[x, y] == 0)
                            plane[x, y] = Math.Min(plane[x, y + 1], plane[x, y]);
                });
            }
        }

        /// <summary>
        /// Replaces all pixels with the maximum value in the neighborhood of the filter size. Obeys an edge plane that disallows propagation around inside of objects.
        /// </summary>
        /// <param name="plane"></param>
        /// <param name="filterSize"></param>
        public static void MaxFilter(BitmapPlane plane, BitmapPlane edgePlane, float filterSize)
        {
            // If the filter size is infinite, fill the plane with its maximum value.
            if (float.IsInfinity(filterSize))
            {
                plane.Fill(plane.Max());
                return;
            }

            if (edgePlane == null)
            {
                MaxFilter(plane, filterSize);
                return;
            }

            filterSize = filterSize / 20f;

            // Filter horizontally and vertically...
            for (int iterations = 0; iterations < 8; iterations++)
            {
                // Horizontal pass
                Parallel.For(0, plane.Height, (y) =>
                {
                    // Causal direction (left to right)
                    for (int x = 1; x < plane.Width; x++)
                        if (edgePlane[x, y] == 0)
                            plane[x, y] = Math.Max(plane[x - 1, y], plane[x, y]);

                    // Anti-causal direction (right to left)
                    for (int x = plane.Width - 2; x >= 0; x--)
                        if (edgePlane[x, y] == 0)
                            plane[x, y] = Math.Max(plane[x + 1, y], plane[x, y]);
                });

                // Vertical pass
                Parallel.For(0, plane.Width, (x) =>
                {
                    // Causal direction (top to bottom)
                    for (int y = 1; y < plane.Height; y++)
                        if (edgePlane[x, y] == 0)
                            plane[x, y] = Math.Max(plane[x, y - 1], plane[x, y]);

                    // Anti-causal direction (bottom to top)
                    for (int y = plane.Height - 2; y >= 0; y--)
                        if (edgePlane[x, y] == 0)
                            plane[x, y] = Math.Max(plane[x, y + 1], plane[x, y]);
                });
            }
        }

    }
}
