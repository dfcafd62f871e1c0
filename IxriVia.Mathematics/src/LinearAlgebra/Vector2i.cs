using System;

namespace IxriVia.Mathematics.LinearAlgebra
{
    public struct Vector2i
    {
        public int X;
        public int Y;

        public Vector2i(int x, int y)
        {
            X = x;
            Y = y;
        }

        public double Length()
        {
            // Casting to double first keeps X * X from overflowing int. For example, X = 50000
            // squares past int.MaxValue.
            return Math.Sqrt((double)X * X + (double)Y * Y);
        }
    }
}
