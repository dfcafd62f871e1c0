/*
 * Checks sharpening, smoothing, highpass and min/max filters on tiny planes whose expected output
 * can be worked out by hand. Plane repeats a single row down the height, and Flat fills a plane
 * with one value. Sharpen runs a BitmapOperation on a two-plane bitmap, with the soft edge in
 * plane 0 and flat grey in plane 1, and returns the output planes. AssertSteeperWithin then checks
 * that the edge got steeper, stayed inside the given range and left the flat plane at 0.5. The
 * remaining tests call static filters or operations directly, several of them in place on
 * DstBitmap.
 */
using System;
using System.Linq;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Operations;
using Xunit;

namespace IxriVia.Tests
{
    public class FiltersBTests
    {
        // A soft vertical edge from 0.2 to 0.8 across columns 4 and 5.
        private static readonly float[] SoftEdge = { 0.2f, 0.2f, 0.2f, 0.2f, 0.3f, 0.7f, 0.8f, 0.8f, 0.8f, 0.8f };

        private static BitmapPlane Plane(int height, params float[] row)
        {
            var plane = new BitmapPlane(row.Length, height);
            // The (x, y) overload sets each pixel to row[x], so every row is identical and the
            // plane varies only along x.
            plane.ProcessElementWise((x, y) => row[x]);
            return plane;
        }

        private static BitmapPlane Flat(int width, int height, float value)
        {
            var plane = new BitmapPlane(width, height);
            plane.Fill(value);
            return plane;
        }

        /// <summary>
        /// Runs the operation as the Advanced sharpen dialog does on a bitmap whose plane 0 is the
        /// soft edge and plane 1 flat grey; returns the two result planes.
        /// </summary>
        private static BitmapPlane[] Sharpen(BitmapOperation op)
        {
            var src = new PlanarBitmap(2, 2.2f);
            src[0] = Plane(8, SoftEdge);
            // The flat plane has the same size as the edge plane; any shift or ripple that a
            // filter adds to flat areas shows up here.
            src[1] = Flat(SoftEdge.Length, 8, 0.5f);
            op.SrcBitmap = src;
            op.DstBitmap = new PlanarBitmap(2.2f);
            op.Apply();
            return op.DstBitmap.Planes;
        }

        private static void AssertSteeperWithin(BitmapPlane edge, BitmapPlane flat, float min, float max)
        {
            // Row 4 is a middle row of the 8.
            Assert.True(edge[5, 4] - edge[4, 4] > 0.45f, $"edge step {edge[4, 4]} -> {edge[5, 4]}");
            // The bounds are the source's extremes, so any overshoot fails the check.
            Assert.All(edge.GetValues(), v => Assert.InRange(v, min, max));
            Assert.All(flat.GetValues(), v => Assert.Equal(0.5f, v, 5));
        }

        [Fact]
        public void LimitSharpenFIRSteepensEdgeWithoutOvershoot()
        {
            var planes = Sharpen(new LimitSharpenFIRFilterOperation { FilterStrength = 1, Iterations = 4 });
            AssertSteeperWithin(planes[0], planes[1], 0.2f, 0.8f);
        }

        [Fact]
        public void XSharpenSteepensEdgeWithinLocalRange()
        {
            var planes = Sharpen(new XSharpenFilterOperation { FilterStrength = 1, Iterations = 4 });
            AssertSteeperWithin(planes[0], planes[1], 0.2f, 0.8f);
        }

        [Fact]
        public void SharpenSmoothRaisesEdgeContrastAndKeepsFlatAreas()
        {
            var planes = Sharpen(new SharpenSmoothFilter { SharpenFilterStrength = 1, SharpenFilterSize = 4, SmoothFilterSize = 1 });
            // Unlimited unsharp masking: the dark side dips below 0.2 and the bright side rises
            // above 0.8 next to the edge.
            Assert.True(planes[0][3, 4] < 0.2f && planes[0][6, 4] > 0.8f, $"{planes[0][3, 4]} {planes[0][6, 4]}");
            Assert.All(planes[1].GetValues(), v => Assert.Equal(0.5f, v, 4));
        }

        [Fact]
        public void IIRSmoothKeepsConstantRow()
        {
            var plane = Flat(40, 1, 0.5f);
            // Every pixel of the 40 x 1 constant row, ends included, must stay at 0.5.
            plane.IIRSmooth(4);
            Assert.All(plane.GetValues(), v => Assert.Equal(0.5f, v, 4));
        }

        [Fact]
        public void IIRHighpassOfFlatImageIsBiasAtLargeSizes()
        {
            foreach (var size in new[] { 4f, 10f })
            {
                var plane = Flat(200, 3, 0.5f);
                new IIRHighpassOperation { FilterSize = size, Bias = 0.25f }.Apply(plane);
                // For both sizes, nothing of the flat 0.5 remains and only Bias is left.
                Assert.All(plane.GetValues(), v => Assert.Equal(0.25f, v, 4));
            }
        }

        [Fact]
        public void RegistrationHighpassRemovesBrightnessAndKeepsEdges()
        {
            // FilterForCompare's correlation filter: plane.IIRHighpass(2f, 32f).
            var plane = Plane(6, Enumerable.Range(0, 24).Select(x => x < 12 ? 0.6f : 0.2f).ToArray());
            plane.IIRHighpass(2f, 32f);
            Assert.Equal(0f, plane[0, 3], 3);
            Assert.Equal(0f, plane[23, 3], 3);
            // The pixels at the far ends drop to 0, while the two pixels at the step keep opposite
            // signs: positive on the bright side and negative on the dark side.
            Assert.True(plane[11, 3] > 0.1f && plane[12, 3] < -0.1f, $"{plane[11, 3]} {plane[12, 3]}");
        }

        [Fact]
        public void IIRMinMaxReachOnlyTheNeighbourhood()
        {
            var row = Enumerable.Repeat(0.5f, 40).ToArray();
            row[2] = 0.1f;
            // A dip at column 2 and a peak at column 30 sit in a row that is otherwise 0.5.
            row[30] = 0.9f;
            var min = Plane(1, row);
            var max = Plane(1, row);
            IIRMinMaxOperation.MinFilter(min, 4);
            IIRMinMaxOperation.MaxFilter(max, 4);
            // Column 4 is 2 pixels from the dip and column 28 is 2 from the peak. The far columns
            // 39 and 0 must stay untouched at 0.5.
            Assert.True(min[4, 0] < 0.4f && max[28, 0] > 0.6f, $"{min[4, 0]} {max[28, 0]}");
            Assert.Equal(0.5f, min[39, 0], 3);
            Assert.Equal(0.5f, max[0, 0], 3);
        }

        [Fact]
        public void FIRMinMaxTakeLocalPixelExtremes()
        {
            var src = Plane(1, 0.5f, 0.9f, 0.1f, 0.8f, 0.3f, 0.6f);
            var kernel = new[] { 0.5f, 1f, 0.5f };
            var dst = new BitmapPlane();
            FIRMinMaxOperation.MinFilter(src, dst, kernel);
            // Inner positions give the extreme of a pixel and its two neighbours; for example,
            // position 1 is min(0.5, 0.9, 0.1) = 0.1. Both end pixels come out unchanged at 0.5
            // and 0.6.
            Assert.Equal(new[] { 0.5f, 0.1f, 0.1f, 0.1f, 0.3f, 0.6f }, dst.GetValues());
            // The same dst plane is refilled by the second call.
            FIRMinMaxOperation.MaxFilter(src, dst, kernel);
            Assert.Equal(new[] { 0.5f, 0.9f, 0.9f, 0.8f, 0.8f, 0.6f }, dst.GetValues());
        }

        [Fact]
        public void FIRSmoothingWorksInPlace()
        {
            BitmapOperation[] ops = { new FIRSmoothOperation { FilterSize = 3 }, new LocalAverageFIRSmoothOperation { FilterSize = 3 } };
            foreach (var op in ops)
            {
                // No SrcBitmap is set; the input goes into DstBitmap and is smoothed there.
                op.DstBitmap = new PlanarBitmap(1, 2.2f);
                op.DstBitmap[0] = Plane(3, 0f, 0.3f, 0.6f, 0.9f);
                op.Apply();
                // Box means of the clipped 3x3 windows along the middle row.
                Assert.Equal(new[] { 0.15f, 0.3f, 0.6f, 0.75f }, Enumerable.Range(0, 4).Select(x => (float)Math.Round(op.DstBitmap[0][x, 1], 4)));
            }
        }

        [Fact]
        public void LocalContrastMinModeInPlaceKeepsPlanes()
        {
            var op = new IncreaseLocalContrastOperation { Operation = IncreaseLocalContrastOperation.OperationType.IIRMin, LocalMinFilterSize = 4 };
            op.DstBitmap = new PlanarBitmap(1, 2.2f);
            op.DstBitmap[0] = Plane(2, 0.5f, 0.5f, 0.1f, 0.5f);
            op.Apply();
            Assert.Equal(1, op.DstBitmap.PlaneCount);
            // The dip itself must stay exactly 0.1, and its neighbour at column 3 must fall below
            // 0.5.
            Assert.True(op.DstBitmap[0][3, 0] < 0.5f && op.DstBitmap[0][2, 0] == 0.1f);
        }
    }
}
