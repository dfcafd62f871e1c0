using System;

namespace IxriVia.Mathematics
{
    public static class RealMath
    {
        public static float Sqr(this float x)
        {
            return x * x;
        }

        public static double Sqr(this double x)
        {
            return x * x;
        }

        public static float Pow(float x, float y)
        {
            return (float)Math.Pow(x, y);
        }

        public static double Pow(double x, double y)
        {
            return Math.Pow(x, y);
        }

        /// <summary>
        /// Clamps value to min..max; min is checked first.
        /// </summary>
        public static float EnsureRange(this float value, float min, float max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Linear interpolation: t = 0 gives a, t = 1 gives b.
        /// </summary>
        public static float Interpolate(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// The value at x on the line through (x0, y0) and (x1, y1).
        /// </summary>
        public static float Interpolate(float y0, float y1, float x, float x0, float x1)
        {
            return y0 + (y1 - y0) * (x - x0) / (x1 - x0);
        }

        /// <summary>
        /// 3x² − 2x³, with x clamped to 0..1 first.
        /// </summary>
        public static double SmoothStep(double x)
        {
            if (x <= 0) return 0;
            if (x >= 1) return 1;
            return x * x * (3 - 2 * x);
        }
    }
}
