using System;

namespace IxriVia.Mathematics.LinearAlgebra
{
    public partial class MatrixDouble
    {
        protected double[,] _elements; // The matrix elements: _elements[Row,Col]
        private int _nRows; // The number of rows of the matrix
        private int _nCols; // The number of columns of the matrix

        public double[,] Elements { get { return _elements; } }
        public int NRows { get { return _nRows; } }
        public int NCols { get { return _nCols; } }

        public double this[int r, int c] { get { return _elements[r, c]; } set { _elements[r, c] = value; } }

        public int Size
        {
            get { return _nCols * _nRows; }
        }



        public MatrixDouble()
        {
        }

        public MatrixDouble(MatrixDouble source)
        {
            this.Assign(source);
        }

        public MatrixDouble(int nRows, int nCols)
        {
            New(nRows, nCols);
        }

        /// <summary>
        /// Reallocates only when the shape changes. With an unchanged shape the old contents are
        /// kept, not cleared.
        /// </summary>
        public void New(int nRows, int nCols)
        {
            if (nRows != NRows || nCols != NCols)
            {
                _elements = new double[nRows, nCols];
                _nRows = nRows;
                _nCols = nCols;
            }
        }


        /// <summary>
        /// Copies the MatrixDouble to this object.
        /// Allocates new memory if the dimensions do not correspond
        /// </summary>
        /// <param name="source"></param>
        public virtual void Assign(MatrixDouble source)
        {
            New(source.NRows, source.NCols);
            // Array.Copy treats both 2-D arrays as flat row-major sequences of Size elements.
            Array.Copy(source._elements, _elements, Size);
        }

        /// <summary>
        /// Moves the storage without copying and leaves source as an empty 0×0 matrix.
        /// </summary>
        public virtual void TakeOver(MatrixDouble source)
        {
            this._elements = source._elements;
            this._nRows = source.NRows;
            this._nCols = source.NCols;
            source._elements = null;
            source._nRows = 0;
            source._nCols = 0;
        }


        public static MatrixDouble operator +(MatrixDouble mat1, MatrixDouble mat2)
        {
            // The result shape comes from mat1, so mat2 must be at least that large in both
            // directions.
            MatrixDouble ret = new MatrixDouble(mat1._nRows, mat1._nCols);
            for (int r = 0; r < mat1.NRows; r++)
                for (int c = 0; c < mat1.NCols; c++)
                    ret[r, c] = mat1[r, c] + mat2[r, c];
            return ret;
        }


        /// <summary>
        /// This method computes the solution to the linear equation: "this * v = b"
        /// Where "this" is the current object which is a matrix
        /// </summary>
        /// <param name="v">Is the output vector of the linear equation. rows in v are equal to the cols in the current matrix (nCols())</param>
        /// <param name="b">Is the right hand side vector in the linear equation</param>
        /// <param name="selfToInv">This will rewrite the current object to be the inverse matrix of the current object if true</param>
        public void SolveLinear(VectorDouble v, VectorDouble b, bool selfToInv, bool canTrashSelf )
        {
            // Fill v with the right hand side
            v.Assign(b);
            // Destination of the LU decomposition
            MatrixDouble LU = new MatrixDouble();
            // The matrix is copied only when neither trashing nor inversion is allowed. Otherwise
            // the decomposition works on this directly.
            MatrixDouble thisMat;
            if (canTrashSelf == false && selfToInv == false)
                thisMat = new MatrixDouble(this);
            else thisMat = this;

            // Receives the row interchanges that LUSolve replays, so the matrix must be square.
            int[] indx = new int[NCols];
            thisMat.LUDecomp(LU, indx);
            // Solve the LU decomposed matrix for v
            LU.LUSolve(indx, v);

            if (selfToInv)
            {
                VectorDouble col = new VectorDouble(NCols);
                // Solving for each unit vector e_r gives column r of the inverse, which is written
                // into this after the decomposition no longer needs it.
                for (int r = 0; r < NRows; r++)
                {
                    col.Fill(0);
                    col[r] = 1;
                    LU.LUSolve(indx, col);
                    for (int c = 0; c < NCols; c++)
                        this[c, r] = col[c];
                }
            }
        }


        /// <summary>
        /// Solves in place by forward then back substitution. The forward pass assumes a unit
        /// diagonal and so does not divide. A zero on the diagonal yields infinite or NaN entries.
        /// </summary>
        private void LUSolve(int[] index, VectorDouble b)
        {
            int ii = -1;
            for (int i = 0; i < NRows; i++)
            {
                int ip = index[i];
                double sum = b[ip];

                // Applies the stored row interchange while substituting.
                b[ip] = b[i];
                // ii marks the first nonzero entry of b, so leading zero entries skip the inner
                // loop.
                if (ii >= 0)
                {
                    for (int j = ii; j < i; j++)
                        sum -= this[i, j] * b[j];
                }
                else if (sum != 0.0)
                    ii = i;
                b[i] = sum;
            }
            for (int i = NRows - 1; i >= 0; i--)
            {
                double sum = b[i];
                for (int j = i + 1; j < NRows; j++)
                    sum -= this[i, j] * b[j];
                b[i] = sum / this[i, i];
            }
        }







        /// <summary>
        /// Copies the MatrixFloat to this object, widening each value to double.
        /// Allocates new memory if the dimensions do not correspond
        /// </summary>
        public void Assign(MatrixFloat source)
        {
            New(source.NRows, source.NCols);
            for (int r = 0; r < _nRows; r++)
                for (int c = 0; c < _nCols; c++)
                    _elements[r, c] = source[r, c];
        }

        public void Fill(double value)
        {
            for (int r = 0; r < _nRows; r++)
                for (int c = 0; c < _nCols; c++)
                    _elements[r, c] = value;
        }

        /// <summary>
        /// Crout LU decomposition with partial pivoting (rows scaled by their largest element when
        /// choosing the pivot) of this square matrix into lu, in the form LUSolve reads: U on and
        /// above the diagonal, L below it with an implied unit diagonal. index[i] receives the row
        /// swapped with row i. A singular matrix leaves a zero on the diagonal.
        /// </summary>
        public void LUDecomp(MatrixDouble lu, int[] index)
        {
            lu.Assign(this);
            int n = _nRows;
            double[] scale = new double[n];
            for (int i = 0; i < n; i++)
            {
                double big = 0;
                for (int j = 0; j < n; j++)
                    big = Math.Max(big, Math.Abs(lu[i, j]));
                scale[i] = big == 0 ? 0 : 1 / big;
            }
            for (int j = 0; j < n; j++)
            {
                for (int i = 0; i < j; i++)
                {
                    double sum = lu[i, j];
                    for (int k = 0; k < i; k++)
                        sum -= lu[i, k] * lu[k, j];
                    lu[i, j] = sum;
                }
                double bigPivot = -1;
                int iMax = j;
                for (int i = j; i < n; i++)
                {
                    double sum = lu[i, j];
                    for (int k = 0; k < j; k++)
                        sum -= lu[i, k] * lu[k, j];
                    lu[i, j] = sum;
                    if (scale[i] * Math.Abs(sum) > bigPivot)
                    {
                        bigPivot = scale[i] * Math.Abs(sum);
                        iMax = i;
                    }
                }
                if (iMax != j)
                {
                    for (int k = 0; k < n; k++)
                    {
                        double tmp = lu[iMax, k];
                        lu[iMax, k] = lu[j, k];
                        lu[j, k] = tmp;
                    }
                    scale[iMax] = scale[j];
                }
                index[j] = iMax;
                if (lu[j, j] != 0)
                    for (int i = j + 1; i < n; i++)
                        lu[i, j] /= lu[j, j];
            }
        }
    }
}
