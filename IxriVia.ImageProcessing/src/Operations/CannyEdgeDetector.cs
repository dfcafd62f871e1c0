using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxriVia.ImageProcessing.Operations
{
    /// <summary>
    /// Canny edge detector on the gray intensity: a [1 2 1] smoothing, Sobel gradients, thinning to
    /// the local maxima across the edge, and hysteresis. The result is 1 on edge pixels and 0
    /// elsewhere, in every plane.
    /// </summary>
    public class CannyEdgeDetector : BitmapOperation
    {
        /// <summary>
        /// Thresholds on the value change across an edge (two pixels): a 0 to 1 step scores 0.75.
        /// Edges start at pixels above HighThreshold and extend through connected pixels above
        /// LowThreshold.
        /// </summary>
        public float HighThreshold = 0.2f;
        public float LowThreshold = 0.1f;

        public override void Apply()
        {
            var src = GetSource();
            int w = src.Width, h = src.Height;
            var gray = ConvertToGrayscaleOperation.ConvertToGrayscale(src, false, null);
            Smooth(gray);
            gray.Transpose();
            Smooth(gray);
            gray.Transpose();
            BitmapPlane horz = new BitmapPlane(), vert = new BitmapPlane();
            EdgeDetectFilter.SobelGradients(gray, horz, vert);
            var magnitude = EdgeDetectFilter.CreateEdgeMap(horz, vert);
            magnitude.Mult(2);
            var m = magnitude.Elements;

            // Thinning: a pixel stays a candidate when it is a maximum along the gradient direction,
            // quantised to 0, 45, 90 or 135 degrees (tan 22.5° = 0.4142). Of two equal neighbours
            // the first one stays, so a symmetric edge gives a line one pixel wide.
            var candidate = new bool[h, w];
            Parallel.For(1, h - 1, y =>
            {
                for (int x = 1; x < w - 1; x++)
                {
                    if (m[y, x] < LowThreshold) continue;
                    float gx = horz.Elements[y, x], gy = vert.Elements[y, x];
                    float ax = Math.Abs(gx), ay = Math.Abs(gy);
                    int dx = 1, dy = 0;
                    if (ax <= ay * 0.4142f) { dx = 0; dy = 1; }
                    else if (ay > ax * 0.4142f) dy = gx * gy > 0 ? 1 : -1;
                    candidate[y, x] = m[y, x] >= m[y + dy, x + dx] && m[y, x] > m[y - dy, x - dx];
                }
            });

            // Hysteresis: edges grow from the strong candidates through their 8-connected candidates.
            var edges = new BitmapPlane(w, h);
            var stack = new Stack<int>();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (!candidate[y, x] || m[y, x] < HighThreshold || edges[x, y] != 0) continue;
                    edges[x, y] = 1;
                    stack.Push(y * w + x);
                    while (stack.Count > 0)
                    {
                        int p = stack.Pop(), py = p / w, px = p % w;
                        for (int ny = py - 1; ny <= py + 1; ny++)
                            for (int nx = px - 1; nx <= px + 1; nx++)
                                if (candidate[ny, nx] && edges[nx, ny] == 0)
                                {
                                    edges[nx, ny] = 1;
                                    stack.Push(ny * w + nx);
                                }
                    }
                }

            DstBitmap.New(src.PlaneCount, src.Gamma);
            for (int i = 0; i < DstBitmap.PlaneCount; i++)
                DstBitmap[i] = i == 0 ? edges : new BitmapPlane(edges);
        }

        /// <summary>
        /// [1 2 1] / 4 along the rows, repeating the border pixels.
        /// </summary>
        static void Smooth(BitmapPlane plane)
        {
            int w = plane.Width;
            var e = plane.Elements;
            Parallel.For(0, plane.Height, y =>
            {
                float prev = e[y, 0];
                for (int x = 0; x < w; x++)
                {
                    float cur = e[y, x];
                    e[y, x] = (prev + 2 * cur + e[y, Math.Min(x + 1, w - 1)]) / 4;
                    prev = cur;
                }
            });
        }
    }
}
