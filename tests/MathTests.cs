/*
 * Unit tests for the numeric helpers. They cover MatrixFloat element-wise steps, reductions,
 * masked means and the text round trip through a file. They also cover the MatrixDouble solve with
 * row interchange and its in-place inverse, 3x3 point transforms with a perspective term, and two
 * optimizers that write their best parameters back into the array they are given. The remaining
 * tests check scalar helpers and variance. Each expected value is worked out by hand from the
 * inputs, and floating results are compared with a tolerance or a decimal count.
 */
using System;
using IxriVia.Mathematics;
using IxriVia.Mathematics.LinearAlgebra;
using IxriVia.Mathematics.Optimization;
using Xunit;

namespace IxriVia.Tests
{
    public class MathTests
    {
        [Fact]
        public void MatrixFloatReductionsAndLinearIndexAreRowMajor()
        {
            // Spaces separate columns and a newline separates rows, so this is 2x3. Linear index 3
            // is row 1, column 0, which holds 4, so indexing is row-major. The sum is 1 - 2 + 3 +
            // 4 + 5 + 0.5 = 11.5.
            var m = new MatrixFloat("1 -2 3\n4 5 0.5");
            Assert.Equal(6, m.Length);
            Assert.Equal(4f, m[3]);
            Assert.Equal(11.5f, m.Sum());
            m.MinMax(out float min, out float max);
            Assert.Equal(-2f, min);
            Assert.Equal(5f, max);
        }

        [Fact]
        public void MatrixFloatElementOpsNormaliseByLocalRange()
        {
            // The local-contrast normalisation of TextureSynthesisPatchMatchOperation.
            var value = new MatrixFloat("2 5 9");
            var min = new MatrixFloat("1 1 8");
            var range = new MatrixFloat("5 9 9");
            // The range becomes 4, 8, 1, and the floor of 2 lifts the last one to 2, so no
            // reciprocal below uses a range under 2. The inverted range is 0.25, 0.125, 0.5.
            range.Subtract(min);
            range.Max(2f);
            range.ElementInvert();
            // value - min gives 1, 4, 1. Multiplying by the inverted range gives 0.25, 0.5, 0.5.
            value.Subtract(min);
            value.ElementMult(range);
            Assert.Equal(new[] { 0.25f, 0.5f, 0.5f }, value.GetValues());
            // 1 - v gives 0.75, 0.5, 0.5. Times 4 gives 3, 2, 2, and minus 2.5 gives 0.5, -0.5,
            // -0.5. Clamping to [0, 0.25] gives 0.25, 0, 0.
            value.SubtractFrom(1);
            value.Mult(4);
            value.Add(-2.5f);
            value.EnsureRange(0, 0.25f);
            Assert.Equal(new[] { 0.25f, 0f, 0f }, value.GetValues());
        }

        [Fact]
        public void MaxWithValueRaisesEveryColumn()
        {
            var m = new MatrixFloat(2, 3);
            // Max with a scalar is an element-wise lower bound. The assert covers all six cells
            // across both rows, so a pass shows that no column or row is skipped.
            m.Max(1f);
            Assert.Equal(new[] { 1f, 1f, 1f, 1f, 1f, 1f }, m.GetValues());
        }

        [Fact]
        public void MeanValueIsWeightedByMaskOrPlainWithoutOne()
        {
            // Without a mask the mean is (1 + 2 + 3 + 6) / 4 = 3. The bottom-row mask gives (3 +
            // 6) / 2 = 4.5, and the right-column mask gives (2 + 6) / 2 = 4, so only masked cells
            // count.
            var m = new MatrixFloat("1 2\n3 6");
            Assert.Equal(3f, m.GetMeanValue(null));
            Assert.Equal(4.5f, m.GetMeanValue(new MatrixFloat("0 0\n1 1")));
            Assert.Equal(4f, m.GetMeanValue(new MatrixFloat("0 1\n0 1")));
        }

        [Fact]
        public void SaveToFileWritesTheTextThatAssignReads()
        {
            var file = System.IO.Path.GetTempFileName();
            // For the round trip to pass, SaveToFile must write the same space- and
            // newline-separated layout that the string constructor parses.
            new MatrixFloat("1.5 -2\n3 4").SaveToFile(file);
            var back = new MatrixFloat(System.IO.File.ReadAllText(file));
            System.IO.File.Delete(file);
            Assert.Equal(2, back.NRows);
            Assert.Equal(new[] { 1.5f, -2f, 3f, 4f }, back.GetValues());
        }

        [Fact]
        public void SolveLinearPivotsAndInverts()
        {
            // A zero first pivot needs the row interchange of the LU decomposition.
            var a = new MatrixDouble(3, 3);
            // The rows are [0 2 1; 1 1 1; 2 1 3]. With b = 7, 6, 13, the solution (1, 2, 3)
            // checks: 0 + 4 + 3 = 7, 1 + 2 + 3 = 6 and 2 + 2 + 9 = 13. Because a[0,0] is 0,
            // elimination without a row swap would divide by zero.
            double[] values = { 0, 2, 1, 1, 1, 1, 2, 1, 3 };
            for (int i = 0; i < 9; i++) a[i / 3, i % 3] = values[i];
            var b = new VectorDouble(3);
            b[0] = 7; b[1] = 6; b[2] = 13;
            var v = new VectorDouble(3);
            a.SolveLinear(v, b, true, false);
            // xUnit compares double arrays exactly by default, so the Tolerance comparer allows
            // the rounding error of the elimination.
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, new[] { v[0], v[1], v[2] }, new Tolerance(1e-9));
            // a now holds the inverse; its first column solves a x = e0.
            Assert.Equal(new[] { -2 / 3.0, 1 / 3.0, 1 / 3.0 }, new[] { a[0, 0], a[1, 0], a[2, 0] }, new Tolerance(1e-9));
        }

        [Fact]
        public void Matrix3x3fMapsPointsAndInverts()
        {
            var m = new Matrix3x3f(0, 2, 3, 5, 7);
            // This matrix maps (1, 1) to (7, 10) without any homogeneous divide.
            var p = m.TransformAffine(new Vector2f(1, 1));
            Assert.Equal(7f, p.X);
            Assert.Equal(10f, p.Y);
            // Perspective: the homogeneous w divides the result, and Invert undoes it.
            m.M31 = 0.01f;
            // Both expected coordinates are divided by 1.1, which is the w produced for this point
            // once the perspective term is set.
            p = m.Transform(new Vector2f(10, 20));
            Assert.Equal(25f / 1.1f, p.X, 4);
            Assert.Equal(67f / 1.1f, p.Y, 4);
            var back = m.Invert().Transform(p);
            // These asserts allow three decimals rather than four, because the float error of the
            // forward transform and the inverse adds up.
            Assert.Equal(10f, back.X, 3);
            Assert.Equal(20f, back.Y, 3);
            // The offsets are 3 and 4, a 3-4-5 triangle.
            Assert.Equal(5.0, new Vector2f(1, 2).Dist(new Vector2f(4, 6)), 6);
        }

        [Fact]
        public void HookeJeevesFindsTheMinimum()
        {
            var param = new double[2];
            // The function is smallest at (3, -1), where it equals 0.5. Optimize starts from the
            // zeros in param, leaves the best point there and returns the function value at that
            // point.
            var result = HookeJeevesOptimization.Optimize(param, p => Math.Pow(p[0] - 3, 2) + 10 * Math.Pow(p[1] + 1, 2) + 0.5, 0.5, 2000, 1e-7);
            Assert.Equal(3, param[0], 3);
            Assert.Equal(-1, param[1], 3);
            Assert.Equal(0.5, result, 5);
        }

        [Fact]
        public void CurveFittingReturnsTheResidualOfTheFit()
        {
            // A constant fitted to 1, 0, 1 settles at 2/3 with a residual of 6/9.
            var param = new double[1];
            // Least squares with equal weights puts the constant at the mean (1 + 0 + 1) / 3. The
            // returned value is the sum of squared residuals, 1/9 + 4/9 + 1/9.
            var result = CurveFitting.OptimizeCurveParams(new double[] { 0, 1, 2 }, new double[] { 1, 0, 1 }, new double[] { 1, 1, 1 }, param, (x, p) => p[0], 0.1, 2000, 1e-9);
            Assert.Equal(2.0 / 3, param[0], 4);
            Assert.Equal(6.0 / 9, result, 6);
        }

        [Fact]
        public void RealAndIntRules()
        {
            // White balance curve: back to 1 at 1 from breakOff 0.5 scaled to 0.8.
            Assert.Equal(0.9f, RealMath.Interpolate(0.8f, 1, 0.75f, 0.5f, 1), 5);
            // SmoothStep is 0.5 at the midpoint and is clamped to 0 and 1 outside [0, 1].
            Assert.Equal(0.5, RealMath.SmoothStep(0.5));
            Assert.Equal(1.0, RealMath.SmoothStep(1.5));
            Assert.Equal(0.0, RealMath.SmoothStep(-0.5));
            // CeilToPowerOf2 rounds up to the next power of two and leaves exact powers as they
            // are.
            Assert.Equal(8, IntMath.CeilToPowerOf2(5));
            Assert.Equal(4, IntMath.CeilToPowerOf2(4));
            // EnsureRange clamps to the bounds, and Round goes to the nearest integer, so -2.6
            // becomes -3.
            Assert.Equal(9, (12).EnsureRange(0, 9));
            Assert.Equal(-3, (-2.6f).Round());
        }

        [Fact]
        public void VarianceIsThePopulationVariance()
        {
            // The mean is 2 and the squared deviations sum to 2. Dividing by n = 3 gives 2/3,
            // whereas the sample variance would be 1.
            Assert.Equal(2.0 / 3, IxriVia.Utilities.EnumerableExt.Variance(new[] { 1.0, 2.0, 3.0 }), 9);
        }

        /// <summary>
        /// Equality within an absolute epsilon. GetHashCode returns the same value for every
        /// double, so values that are equal within the tolerance never hash apart.
        /// </summary>
        class Tolerance : System.Collections.Generic.IEqualityComparer<double>
        {
            readonly double _eps;
            public Tolerance(double eps) { _eps = eps; }
            public bool Equals(double a, double b) { return Math.Abs(a - b) < _eps; }
            public int GetHashCode(double a) { return 0; }
        }
    }
}
