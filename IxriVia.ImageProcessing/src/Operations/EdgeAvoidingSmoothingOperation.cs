/*
 * Smooths each plane while avoiding edges, by averaging along short rays cast from every pixel in
 * evenly spaced directions. Apply converts the image to gamma 1, builds a grayscale edge map and
 * IIR-smooths it, then precomputes the ray offsets. ApplyToPlane walks each ray outward from the
 * centre and weights samples by their colour and edge-map difference from the centre. A ray stops
 * at its first zero weight, and the result is the mean of the per-ray weighted means.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;

namespace IxriVia.ImageProcessing.Operations
{
    public class EdgeAvoidingSmoothingOperation : BitmapOperation
    {
        public float EdgeDetection = 1, Sigma = 3, EdgeMapSmoothing;

        private BitmapPlane _edgeMap;
        private Vector2i[][] _rays;

        public override void Apply()
        {
            new SetGammaOperation()
            {
                SrcBitmap = SrcBitmap,
                DstBitmap = DstBitmap,
                ConvertPixels = true,
                NewGamma = 1
            }.Apply();
            _edgeMap = DstBitmap.ToGrayscalePlane(false, null);
            _edgeMap.IIRSmooth(EdgeMapSmoothing);

            // Ray length grows with Sigma, with at least 2 samples; Sigma = 4 gives 7 samples and
            // round(7π) = 22 directions, roughly one per pixel of the outer circle.
            var raySampleDist = Math.Max(2, (Sigma * 1.5 + 1).Round());
            var rayCount = (raySampleDist * Math.PI).Round();
            _rays = new Vector2i[rayCount][];
            for (int a = 0; a < rayCount; a++)
            {
                var l = new List<Vector2i>();
                var aa = a * 2 * Math.PI / rayCount;
                var cx = Math.Cos(aa);
                var cy = Math.Sin(aa);
                for (int i = 0; i < raySampleDist; i++)
                {
                    // Offset i = 0 is (0, 0), so every ray starts at the centre pixel, where both
                    // differences are zero.
                    l.Add(new Vector2i((cx * i).Round(), (cy * i).Round()));
                }
                _rays[a] = l.ToArray();
            }

            var source = SrcBitmap;
            try
            {
                this.SrcBitmap = null;
                base.Apply();
            }
            finally
            {
                // Restoring SrcBitmap in finally keeps the caller's reference even if the base
                // pass throws.
                SrcBitmap = source;
            }
        }

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane)
        {
            dstPlane.New(srcPlane.Width, srcPlane.Height);
            Parallel.For(0, srcPlane.Height, y =>
            {
                for (int x = 0; x < srcPlane.Width; x++)
                {
                    var sum = 0f;
                    var edge = _edgeMap[x, y];
                    for (int a = 0; a < _rays.Length; a++)
                    {
                        float s = 0, sum2 = 0, sum1 = 0, w1 = 0;
                        foreach (var xy in _rays[a])
                        {
                            // Offsets beyond the border are clamped, so edge pixels are sampled
                            // again instead of skipped.
                            var xx = (x + xy.X).EnsureRange(0, srcPlane.Width - 1);
                            var yy = (y + xy.Y).EnsureRange(0, srcPlane.Height - 1);
                            {
                                var cw = GetColorWeight(srcPlane[x, y], srcPlane[xx, yy], edge, _edgeMap[xx, yy]);
                                // A zero weight ends this ray, so averaging never crosses a strong
                                // colour or edge step, even when similar pixels lie beyond it.
                                if (cw.Weight == 0)
                                    break;
                                else
                                {
                                    sum2 += cw.DestColor;
                                    sum1 += w1;
                                    s += cw.Weight;
                                    w1 += cw.Weight;
                                }
                            }
                        }
                        // For any finite EdgeDetection the centre sample has weight 1, so falling
                        // back to the unchanged centre value covers only degenerate weights.
                        if (w1 > 0 && s > 0)
                            sum += sum2 / s;
                        else
                            sum += srcPlane[x, y];
                    }
                    dstPlane[x, y] = sum / _rays.Length;
                }
            });
        }

        private struct ColorWeight
        {
            public float Weight;
            public float DestColor;
        }

        /// <summary>
        /// The weight falls linearly with the step in colour and in the edge map from the centre,
        /// scaled by EdgeDetection; a step of 1/EdgeDetection or more gives 0 and ends the ray.
        /// DestColor is the weighted colour, so the ray's sum over its weights is a weighted mean.
        /// </summary>
        private ColorWeight GetColorWeight(float centerColor, float color, float centerEdge, float edge)
        {
            // With EdgeDetection 1, a colour step of 0.3 and an edge step of 0.2 give a weight of
            // 1 - 0.5 = 0.5.
            var weight = Math.Max(0, 1 - (Math.Abs(color - centerColor) + Math.Abs(edge - centerEdge)) * EdgeDetection);
            return new ColorWeight { Weight = weight, DestColor = weight * color };
        }
    }
}
