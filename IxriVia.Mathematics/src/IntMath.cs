using System;

namespace IxriVia.Mathematics
{
    public static class IntMath
    {
        /// <summary>
        /// Rounds to the nearest integer; halves go to the even one (Math.Round).
        /// </summary>
        public static int Round(this float x)
        {
            return (int)Math.Round(x);
        }

        public static int Round(this double x)
        {
            return (int)Math.Round(x);
        }

        public static int Sqr(this int x)
        {
            return x * x;
        }

        /// <summary>
        /// Clamps value to min..max; min is checked first.
        /// </summary>
        public static int EnsureRange(this int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// True when min &lt;= value &lt;= max.
        /// </summary>
        public static bool InRange(int value, int min, int max)
        {
            return value >= min && value <= max;
        }

        /// <summary>
        /// The smallest power of 2 that is not below x; 1 for x &lt;= 1.
        /// </summary>
        public static int CeilToPowerOf2(int x)
        {
            int result = 1;
            while (result < x)
                result <<= 1;
            return result;
        }
    }
}
