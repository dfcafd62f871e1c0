/*
 * Changes the colourfulness of planes 0, 1 and 2 by moving each toward or away from a per-pixel
 * weighted mean l of the three, using normalized weights. With Vibrance at or below 1, every pixel
 * gets the same factor, Saturation times Vibrance, and results are not clamped. Above 1, the
 * factor is chosen per pixel from how far the channels can move before leaving 0..1, and results
 * are clamped. Planes from index 3 on are copied unchanged, and a source with fewer than three
 * planes is passed through as is.
 */
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
        public class SaturationOperation : BitmapFlexOperation
        {
            /// <summary>
            /// Relative weights of planes 0, 1 and 2 in the mean l; only their ratios matter, as
            /// Apply divides them by their sum.
            /// </summary>
            public float WeightR = 0.299f,
                         WeightG = 0.587f,
                         WeightB = 0.114f,
                         Saturation = 1.0f,
                         Vibrance = 1.0f;
            /// <summary>
            /// Passed to DstBitmap.New when the destination planes are allocated.
            /// </summary>
            public BitmapPlanePool Pool;

            public override unsafe void Apply()
            {
                var srcBitmap = GetSource();
                // Fewer than three planes leaves nothing to mix, so the source is copied to a
                // separate destination, or left as is when source and destination are the same
                // bitmap.
                if (srcBitmap.PlaneCount < 3)
                {
                    if (DstBitmap != srcBitmap)
                    {
                        DstBitmap.Assign(srcBitmap);
                    }
                    return;
                }

                float weightR, weightG, weightB;
                float normalize = WeightR + WeightG + WeightB;
                // Example: weights 1, 1 and 2 sum to 4 and become 0.25, 0.25 and 0.5, while the
                // defaults sum to 1 and stay unchanged. A sum of zero or less gives no usable
                // scale, so all three fall back to one third.
                if (normalize <= 0)
                {
                    normalize = 1.0f / 3.0f;
                    weightR = normalize;
                    weightG = normalize;
                    weightB = normalize;
                }
                else
                {
                    normalize = 1.0f / normalize;
                    weightR = WeightR * normalize;
                    weightG = WeightG * normalize;
                    weightB = WeightB * normalize;
                }

                // we need to create a new instance as we'll use it in the parallel for-each loop below
                DstBitmap.New(srcBitmap.Width, srcBitmap.Height, srcBitmap.PlaneCount, srcBitmap.Gamma, Pool);
                // Only planes 3 and up are copied here; the row loops below write planes 0 to 2,
                // and in-place work needs no copy.
                if(DstBitmap != srcBitmap)  // the for-each loop below will take care of planes 0-2 and otherwise manipulate in place
                {
                    Parallel.For(3, srcBitmap.PlaneCount, (p) =>
                    {
                        DstBitmap[p].Assign(srcBitmap[p]);
                    });
                }

                if (Vibrance <= 1.0f)
                {
                    // One linear factor for every pixel. Example: Saturation 1 and Vibrance 0.5
                    // give s = 0.5, so with l = 0.4 a channel at 0.8 becomes 0.6; Saturation 0
                    // turns all three channels into l.
                    float s = Saturation * Vibrance;
                    int width=srcBitmap.Width;
                    Parallel.For(0, srcBitmap.Height,(y)=>
                    {
                        // Rows are independent, so each Parallel.For iteration pins its own row of
                        // the three source and three destination planes and walks it by pointer.
                        fixed (float* pr = &srcBitmap[0].Elements[y, 0])
                        {
                            fixed (float* pg = &srcBitmap[1].Elements[y, 0])
                            {
                                fixed (float* pb = &srcBitmap[2].Elements[y, 0])
                                {
                                    fixed (float* dr = &DstBitmap[0].Elements[y, 0])
                                    {
                                        fixed (float* dg = &DstBitmap[1].Elements[y, 0])
                                        {
                                            fixed (float* db = &DstBitmap[2].Elements[y, 0])
                                            {
                                                for (int x = 0; x < width; x++)
                                                {
                                                    float r = pr[x];
                                                    float g = pg[x];
                                                    float b = pb[x];
                                                    float l = r * weightR + g * weightG + b * weightB;
                                                    dr[x] = l + (r - l) * s;
                                                    dg[x] = l + (g - l) * s;
                                                    db[x] = l + (b - l) * s;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    });
                    return;
                }
                {
                    int width = srcBitmap.Width;
                    Parallel.For(0, srcBitmap.Height, (y) =>
                    {
                        fixed (float* pr = &srcBitmap[0].Elements[y, 0])
                        {
                            fixed (float* pg = &srcBitmap[1].Elements[y, 0])
                            {
                                fixed (float* pb = &srcBitmap[2].Elements[y, 0])
                                {
                                    fixed (float* dr = &DstBitmap[0].Elements[y, 0])
                                    {
                                        fixed (float* dg = &DstBitmap[1].Elements[y, 0])
                                        {
                                            fixed (float* db = &DstBitmap[2].Elements[y, 0])
                                            {
                                                for (int x = 0; x < width; x++)
                                                {
                                                    // Inputs are clamped to 0..1 first, because the
                                                    // limits below assume channel values inside that
                                                    // range.
                                                    float r = RealMath.EnsureRange(pr[x],0,1);
                                                    float g = RealMath.EnsureRange(pg[x],0,1);
                                                    float b = RealMath.EnsureRange(pb[x],0,1);
                                                    float l = r * weightR + g * weightG + b * weightB;

                                                    // wr is the factor that would carry r exactly to 0
                                                    // (below l) or to 1 (above l). A channel equal to l
                                                    // can never leave the range, and the marker 2 stands
                                                    // for that. Example: l = 0.5 and r = 0.8 give wr =
                                                    // 0.5 / 0.3, about 1.667.
                                                    float wr;
                                                    if (r < l)
                                                        wr = (0 - l) / (r - l);
                                                    else if (r > l)
                                                        wr = (1 - l) / (r - l);
                                                    else
                                                        wr = 2;

                                                    float wg;
                                                    if (g < l)
                                                        wg = (0 - l) / (g - l);
                                                    else if (g > l)
                                                        wg = (1 - l) / (g - l);
                                                    else
                                                        wg = 2;

                                                    float wb;
                                                    if (b < l)
                                                        wb = (0 - l) / (b - l);
                                                    else if (b > l)
                                                        wb = (1 - l) / (b - l);
                                                    else
                                                        wb = 2;

                                                    // m is the smallest of the three limits, the largest
                                                    // factor that keeps every channel in range.
                                                    float m = wr;
                                                    if (m > wg) m = wg;
                                                    if (m > wb) m = wb;

                                                    // Vibrance is scaled by the room the pixel has. With
                                                    // limit m = 1.667 and Vibrance 1.5, m becomes 0.667
                                                    // * 0.5 + 1, about 1.333, while a pixel whose limit
                                                    // is 1 keeps factor 1. When no limit is below 2, as
                                                    // on a gray pixel, the full Vibrance is used.
                                                    if (m < 2.0f)   // any of wr, wg and wb are less than 2.0
                                                        m = (m - 1.0f) * (Vibrance - 1.0f) + 1.0f;
                                                    else
                                                        m = Vibrance;   // all incomensurable, set to max vibrance

                                                    // Saturation multiplies on top, so the product can
                                                    // still push channels past 0 or 1; the clamps below
                                                    // catch that.
                                                    m = Saturation * m;

                                                    r = l + (r-l) * m;
                                                    if (r < 0)
                                                        r = 0;
                                                    else if (r > 1)
                                                        r = 1;
                                                    dr[x] = r;

                                                    g = l + (g - l) * m;
                                                    if (g < 0)
                                                        g = 0;
                                                    else if (g > 1)
                                                        g = 1;
                                                    dg[x] = g;

                                                    b = l + (b - l) * m;
                                                    if (b < 0)
                                                        b = 0;
                                                    else if (b > 1)
                                                        b = 1;
                                                    db[x] = b;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    });
                }
            }
        }
    }
