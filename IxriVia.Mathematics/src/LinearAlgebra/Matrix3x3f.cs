/*
 * A 3×3 single-precision matrix kept as nine float fields in row-major order, used for 2D
 * homogeneous transforms built from rotation, scale and translation. The sequential layout lets
 * Assign, the indexer, operator + and Complement treat M11 as the start of a contiguous nine-float
 * array, so the field order must not change. Products compose transforms on column vectors: (a *
 * b).Transform(v) applies b first. Invert combines Complement and Transpose into the adjugate and
 * divides it by the determinant.
 */
using System.Runtime.InteropServices;

namespace IxriVia.Mathematics.LinearAlgebra
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Matrix3x3f
    {
        public float M11;
        public float M12;
        public float M13;
        public float M21;
        public float M22;
        public float M23;
        public float M31;
        public float M32;
        public float M33;

        /// <summary>
        /// Each row is scaled rather than each column, so a point (x, y) becomes scaleX·(cos·x −
        /// sin·y) + translateX and scaleY·(sin·x + cos·y) + translateY: rotate, then scale, then
        /// translate. Angle 0 with scales 2 and 3 gives diag(2, 3, 1) plus the translation column.
        /// </summary>
        public Matrix3x3f(float rotationAngle, float scaleX, float scaleY, float translateX, float translateY)
        {
            var s = System.Math.Sin(rotationAngle);
            var c = System.Math.Cos(rotationAngle);
            M11 = (float)(c * scaleX);
            M12 = (float)(-s * scaleX);
            M13 = translateX;
            M21 = (float)(s * scaleY);
            M22 = (float)(c * scaleY);
            M23 = translateY;
            M31 = 0;
            M32 = 0;
            M33 = 1;
        }

        /// <summary>
        /// Writes values in row-major order starting at M11. values must hold at most 9 elements.
        /// </summary>
        public unsafe void Assign(float[] values)
        {
            // Elements beyond values.Length keep their previous contents.
            fixed (float* p = &M11)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    p[i] = values[i];
                }
            }
        }


        /// <summary>
        /// No range check. r and c must each be 0 to 2.
        /// </summary>
        public unsafe float this[int r, int c]
        {
            // Offset r * 3 + c follows the field order; [1, 2] reads offset 5, which is M23.
            get { fixed (float* p = &this.M11) { return p[r * 3 + c]; } }
            set { fixed (float* p = &this.M11) { p[r * 3 + c] = value; } }
        }

        public unsafe static Matrix3x3f operator +(Matrix3x3f m1, Matrix3x3f m2)
        {
            Matrix3x3f res = new Matrix3x3f();
            // The parameters are local struct copies, so their addresses are taken without fixed
            // and the loop walks all nine fields in step.
            float* pm1 = &m1.M11, pm2 = &m2.M11, pres = &res.M11;
            for (int i = 0; i < 9; i++, pm1++, pm2++, pres++)
                *pres = *pm1 + *pm2;
            return res;
        }

        public static Matrix3x3f operator *(Matrix3x3f m1, Matrix3x3f m2)
        {
            Matrix3x3f res = new Matrix3x3f();
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                {
                    float sum = 0;
                    for (int i = 0; i < 3; i++)
                    {
                        sum += m1[r, i] * m2[i, c];
                    }
                    res[r, c] = sum;
                }
            return res;
        }

        public Vector3f Transform(Vector3f pt)
        {
            Vector3f result;
            result.X = pt.X * M11 + pt.Y * M12 + pt.Z * M13;
            result.Y = pt.X * M21 + pt.Y * M22 + pt.Z * M23;
            result.Z = pt.X * M31 + pt.Y * M32 + pt.Z * M33;
            return result;
        }

        public Vector2f Transform(Vector2f pt)
        {
            Vector2f result;
            // pt is treated as (x, y, 1) and both results are divided by the third row's result;
            // with M31 = M32 = 0 and M33 = 2 the point is halved. A zero divisor gives infinities
            // or NaN.
            double s = 1.0 / (pt.X * M31 + pt.Y * M32 + M33);
            result.X = (float)((pt.X * M11 + pt.Y * M12 + M13) * s);
            result.Y = (float)((pt.X * M21 + pt.Y * M22 + M23) * s);
            return result;
        }

        public Vector2f TransformAffine(Vector2f pt)
        {
            Vector2f result;
            // Same as Transform(Vector2f) without the division, so the results match only when
            // IsAffine holds.
            result.X = pt.X * M11 + pt.Y * M12 + M13;
            result.Y = pt.X * M21 + pt.Y * M22 + M23;
            return result;
        }

        public Vector2f TransformLinear(Vector2f pt)
        {
            Vector2f result;
            // Drops the translation column, which suits direction vectors.
            result.X = pt.X * M11 + pt.Y * M12;
            result.Y = pt.X * M21 + pt.Y * M22;
            return result;
        }

        /// <summary>
        /// Complements the matrix.
        /// </summary>
        /// <returns>The cofactor matrix.</returns>
        public unsafe Matrix3x3f Complement()
        {
            Matrix3x3f comp = new Matrix3x3f();
            fixed (float* pm = &this.M11)
            {
                // Both pointers are shifted back one so s[1]..s[9] and d[1]..d[9] follow M11..M33;
                // d[1] = M22·M33 − M23·M32 is the cofactor of M11, with the signs built into each
                // product order.
                float* s = pm - 1, d = &comp.M11 - 1;
                d[1] = s[5] * s[9] - s[6] * s[8];
                d[2] = s[7] * s[6] - s[4] * s[9];
                d[3] = s[4] * s[8] - s[7] * s[5];
                d[4] = s[8] * s[3] - s[2] * s[9];
                d[5] = s[1] * s[9] - s[7] * s[3];
                d[6] = s[7] * s[2] - s[1] * s[8];
                d[7] = s[2] * s[6] - s[5] * s[3];
                d[8] = s[4] * s[3] - s[1] * s[6];
                d[9] = s[1] * s[5] - s[4] * s[2];
            }
            return comp;

        }


        public Matrix3x3f Transpose()
        {
            Matrix3x3f res;
            res.M11 = this.M11;
            res.M21 = this.M12;
            res.M31 = this.M13;
            res.M12 = this.M21;
            res.M22 = this.M22;
            res.M32 = this.M23;
            res.M13 = this.M31;
            res.M23 = this.M32;
            res.M33 = this.M33;

            return res;


        }



        public unsafe Matrix3x3f Invert()
        {
            Matrix3x3f comp = Complement();
            double invDet;
            fixed (float* pm1 = &this.M11)
            {
                float* pm2 = &comp.M11;
                // Expands the determinant along the first row using its cofactors. invDet holds the
                // reciprocal, and a singular matrix makes it infinite.
                invDet = 1.0 / (pm1[0] * pm2[0] + pm1[1] * pm2[1] + pm1[2] * pm2[2]);
            }
            Matrix3x3f res = comp.Transpose();
            float* pm = &res.M11;
            for (int i = 0; i < 9; i++)
                pm[i] = (float)(pm[i] * invDet);
            return res;
        }

        public bool IsAffine()
        {
            return M31 == 0 && M32 == 0 && M33 == 1;
        }

        public static readonly Matrix3x3f Identity = new Matrix3x3f { M11 = 1, M22 = 1, M33 = 1 };
    }
}
