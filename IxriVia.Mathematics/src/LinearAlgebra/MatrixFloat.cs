using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxriVia.Mathematics.LinearAlgebra
{

    public partial class MatrixFloat : IEnumerable<float>
    {
        /// <summary>
        /// Values are float.Parse(d) using the current culture.
        /// </summary>
        protected float[,] _elements; // The matrix elements: _elements[Row,Col]

        public float[,] Elements { get { return _elements; } }
        public int NRows { get; private set; } // The number of rows of the matrix
        public int NCols { get; private set; } // The number of columns of the matrix
        /// <summary>
        /// Indexing has no checks beyond the array bounds.
        /// </summary>
        public float this[int r, int c] { get { return _elements[r, c]; } set { _elements[r, c] = value; } }
        public int Size
        {
            get { return NCols * NRows; }
        }

        public MatrixFloat()
        {
        }

        public MatrixFloat(int nRows, int nCols) : this()
        {
            New(nRows, nCols);
        }

        public MatrixFloat(float[,] source) : this()
        {
            this.Assign(source);
        }

        public MatrixFloat(string source) : this()
        {
            this.Assign(source);

        }

        /// <summary>
        /// Reallocates only when the shape changes. With the same shape, existing values are left
        /// in place.
        /// </summary>
        public void New(int nRows, int nCols)
        {
            if (nRows != NRows || nCols != NCols)
            {
                _elements = new float[nRows, nCols];
                NRows = nRows;
                NCols = nCols;
            }
        }

        /// <summary>
        /// Copies the source to this object.
        /// Allocates new memory if the dimensions do not correspond
        /// </summary>
        /// <param name="source"></param>
        public void Assign(float[,] source)
        {
            this.New(source.GetLength(0), source.GetLength(1));
            Array.Copy(source, _elements, Size);
        }

        /// <summary>
        /// Copies the source to this object.
        /// Allocates new memory if the dimensions do not correspond
        /// </summary>
        /// <param name="source"></param>
        public virtual void Assign(MatrixFloat source)
        {
            // Returns early when source is this object.
            if (source == this) return;
            this.New(source.NRows, source.NCols);
            Array.Copy(source._elements, _elements, Size);
        }

        public virtual void Assign(string source)
        {
            // All line breaks become '\r', and each run of spaces or breaks is reduced to a single
            // character. "1  2\n\n3 4" then parses as 2×2.
            source = source.Replace('\n', '\r');
            for (int i = source.Length - 1; i > 0; i--)
                if (source[i] == '\r' || source[i] == ' ')
                    if (source[i - 1] == source[i])
                        source = source.Remove(i, 1);

            int nCols = 0;
            bool insideValue = false;
            // The column count comes from the first line only. A later line with more values runs
            // past the array and throws.
            for (int i = 0; i < source.Length && source[i] != '\r'; i++)
            {
                if (insideValue)
                {
                    if (source[i] == ' ')
                        insideValue = false;
                }
                else if (source[i] != ' ')
                {
                    insideValue = true;
                    nCols++;
                }

            }

            int nRows = 1;
            // A break at the very end does not add a row.
            for (int i = 0; i < source.Length - 1; i++)
                if (source[i] == '\r' && source[i + 1] != '\r')
                    nRows++;

            this.New(nRows, nCols);
            int row = 0, col = 0;
            insideValue = false;
            string value = "";
            // The trailing break ensures the last value is parsed and stored.
            source += '\r';

            for (int i = 0; i < source.Length; i++)
            {
                if (insideValue)
                {
                    if (source[i] == ' ' || source[i] == '\r')
                    {
                        insideValue = false;
                        _elements[row, col] = float.Parse(value);
                        col++;
                        if (source[i] == '\r')
                        {
                            row++;
                            col = 0;
                        }
                    }
                    else
                        value += source[i];
                }
                else if (source[i] == '\r')
                {
                    row++;
                    col = 0;
                }
                else if (source[i] != ' ')
                {
                    insideValue = true;
                    value = new string(source[i], 1);
                }
            }
        }

        /// <summary>
        /// Yields the values in row-major order.
        /// </summary>
        public IEnumerable<float> GetValues()
        {
            for (int r = 0; r < NRows; r++)
            {
                for (int c = 0; c < NCols; c++)
                    yield return Elements[r, c];
            }
        }

        public IEnumerator<float> GetEnumerator()
        {
            return GetValues().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetValues().GetEnumerator();
        }

        public virtual void TakeOver(MatrixFloat source)
        {
            if (source == this) return;
            this._elements = source._elements;
            this.NRows = source.NRows;
            this.NCols = source.NCols;
            source._elements = null;
            source.NRows = 0;
            source.NCols = 0;
        }

        public static MatrixFloat operator +(MatrixFloat mat1, MatrixFloat mat2)
        {
            MatrixFloat res = new MatrixFloat(mat1.NRows, mat1.NCols);
            for (int r = 0; r < mat1.NRows; r++)
                for (int c = 0; c < mat1.NCols; c++)
                    res[r, c] = mat1[r, c] + mat2[r, c];
            return res;
        }

        public float Mean()
        {
            return Sum() / Size;
        }

        public void MinMax(out float minimum, out float maximum)
        {
            // Out parameters cannot be captured by a lambda, so the results go through locals and
            // the two scans run concurrently.
            float min = 0, max = 0;
            Parallel.Invoke(() => min = this.Min(), () => max = this.Max());
            minimum = min;
            maximum = max;
        }

        /// <summary>
        /// Replaces each element with the smaller of itself and the matching element of other.
        /// other must be at least as large. Rows are pinned and processed in parallel because they
        /// never overlap.
        /// </summary>
        public unsafe void Min(MatrixFloat other)
        {
            Parallel.For(0, NRows, r =>
            {
                fixed (float* pOther = &other.Elements[r, 0], pOrig = &Elements[r, 0])
                {
                    float* o = pOther, t = pOrig;
                    for (int c = 0; c < NCols; c++)
                    {
                        if (*o < *t) *t = *o;
                        o++; t++;
                    }
                }
            });
        }

        public unsafe void Max(MatrixFloat other)
        {
            Parallel.For(0, NRows, r =>
            {
                fixed (float* pOther = &other.Elements[r, 0], pOrig = &Elements[r, 0])
                {
                    float* o = pOther, t = pOrig;
                    for (int c = 0; c < NCols; c++)
                    {
                        if (*o > *t) *t = *o;
                        o++; t++;
                    }
                }
            });
        }
        public void Max(float value)
        {
            Parallel.For(0, NRows, r =>
            {
                for (int c = 0; c < NCols; c++)
                    this.Elements[r, c] = Math.Max(this.Elements[r, c], value);
            });
        }


        public void Transpose()
        {
            // A new array is needed because the shape changes for non-square matrices.
            float[,] tmpElements = new float[NCols, NRows];
            TransposeTo(tmpElements);
            _elements = tmpElements;

            NRows = _elements.GetLength(0);
            NCols = _elements.GetLength(1);

        }

        public void TransposeTo(MatrixFloat dest)
        {
            // dest is resized to the transposed shape before filling.
            dest.New(NCols, NRows);
            TransposeTo(dest.Elements);
        }


        /// <summary>
        /// dest must be NCols × NRows. Each parallel row writes its own column of dest.
        /// </summary>
        private void TransposeTo(float[,] dest)
        {
            Parallel.For(0, NRows, r =>
            {
                for (int c = 0; c < NCols; c++)
                    dest[c, r] = _elements[r, c];
            });
        }

        /// <summary>
        /// The operation is called concurrently from several threads, one row each.
        /// </summary>
        public void ProcessElementWise(Func<float, float> operation)
        {
            Parallel.For(0, NRows, r =>
            {
                for (int c = 0; c < NCols; c++)
                    this._elements[r, c] = operation(_elements[r, c]);
            });
        }

        /// <summary>
        /// Row-major linear index: element index / NCols, index % NCols.
        /// </summary>
        public float this[int index] { get { return _elements[index / NCols, index % NCols]; } set { _elements[index / NCols, index % NCols] = value; } }

        public int Length { get { return Size; } }

        /// <summary>
        /// Accumulates in double so large planes do not lose small values.
        /// </summary>
        public float Sum()
        {
            double sum = 0;
            foreach (var value in _elements)
                sum += value;
            return (float)sum;
        }

        public float Min()
        {
            float min = float.MaxValue;
            foreach (var value in _elements)
                if (value < min) min = value;
            return min;
        }

        public float Max()
        {
            float max = float.MinValue;
            foreach (var value in _elements)
                if (value > max) max = value;
            return max;
        }

        public void Mult(float factor)
        {
            ProcessElementWise(v => v * factor);
        }

        public void Add(float value)
        {
            ProcessElementWise(v => v + value);
        }

        /// <summary>
        /// Replaces each element with value minus the element.
        /// </summary>
        public void SubtractFrom(float value)
        {
            ProcessElementWise(v => value - v);
        }

        /// <summary>
        /// Replaces each element with its reciprocal; zero gives infinity.
        /// </summary>
        public void ElementInvert()
        {
            ProcessElementWise(v => 1 / v);
        }

        public void Fill(float value)
        {
            ProcessElementWise(v => value);
        }

        public void EnsureRange(float min, float max)
        {
            ProcessElementWise(v => v < min ? min : v > max ? max : v);
        }

        public void Add(MatrixFloat other)
        {
            ProcessElementWise(other, (a, b) => a + b);
        }

        public void Subtract(MatrixFloat other)
        {
            ProcessElementWise(other, (a, b) => a - b);
        }

        public void ElementMult(MatrixFloat other)
        {
            ProcessElementWise(other, (a, b) => a * b);
        }

        /// <summary>
        /// Element r, c becomes operation(this[r, c], other[r, c]); other must be at least as large.
        /// </summary>
        private void ProcessElementWise(MatrixFloat other, Func<float, float, float> operation)
        {
            Parallel.For(0, NRows, r =>
            {
                for (int c = 0; c < NCols; c++)
                    this._elements[r, c] = operation(_elements[r, c], other._elements[r, c]);
            });
        }

        /// <summary>
        /// Mean weighted by mask (same shape), so a 0/1 mask averages the selected elements only.
        /// A null mask gives the plain mean; an all-zero mask gives NaN.
        /// </summary>
        public float GetMeanValue(MatrixFloat mask)
        {
            if (mask == null) return Mean();
            double sum = 0, weights = 0;
            for (int r = 0; r < NRows; r++)
                for (int c = 0; c < NCols; c++)
                {
                    sum += _elements[r, c] * mask._elements[r, c];
                    weights += mask._elements[r, c];
                }
            return (float)(sum / weights);
        }

        /// <summary>
        /// Writes one line per row with the values separated by spaces in the current culture,
        /// the text form that Assign(string) reads back.
        /// </summary>
        public void SaveToFile(string fileName)
        {
            var text = new System.Text.StringBuilder();
            for (int r = 0; r < NRows; r++)
            {
                for (int c = 0; c < NCols; c++)
                    text.Append(c == 0 ? "" : " ").Append(_elements[r, c]);
                text.Append("\r\n");
            }
            System.IO.File.WriteAllText(fileName, text.ToString());
        }
    }
}
