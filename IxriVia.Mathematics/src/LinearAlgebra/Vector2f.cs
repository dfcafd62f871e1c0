using System;

namespace IxriVia.Mathematics.LinearAlgebra
{
    public struct Vector2f
    {
        public float X;
        public float Y;

        public static readonly Vector2f Zeros = new Vector2f(0, 0);

        public Vector2f(float x, float y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// X * X + Y * Y is computed in float and only then widened for Math.Sqrt.
        /// </summary>
        public double Length()
        {
            return Math.Sqrt(X * X + Y * Y);
        }

        /// <summary>
        /// Angle to the positive x axis in radians, −π..π (Math.Atan2).
        /// </summary>
        public double Angle()
        {
            return Math.Atan2(Y, X);
        }

        /// <summary>
        /// Euclidean distance, for example (0, 0) to (3, 4) gives 5.
        /// </summary>
        public double Dist(Vector2f other)
        {
            return new Vector2f(X - other.X, Y - other.Y).Length();
        }
    }
}
