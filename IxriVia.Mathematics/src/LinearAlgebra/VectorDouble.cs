/*
 * A MatrixDouble with one column, indexed by row alone.
 */
namespace IxriVia.Mathematics.LinearAlgebra
{
    public class VectorDouble : MatrixDouble
    {
        public VectorDouble(int nRows):base(nRows,1)
        {
        }

        public VectorDouble()
        {
        }


        public void New(int nRows)
        {
            New(nRows, 1);
        }

        public int Length { get { return NRows; } }

        /// <summary>
        /// Reads and writes column 0 of the underlying element array.
        /// </summary>
        public double this[int r] { get { return _elements[r, 0]; } set { _elements[r, 0] = value; } }

    }
}
