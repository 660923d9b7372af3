// Stand-in for the commercial Bluebit.MatrixLibrary: a row-wise sparse matrix whose
// factorization is handed to CSparse (see SparseSolver); products are done here.
using System;
using System.Collections.Generic;
using DenseStorage = MathNet.Numerics.LinearAlgebra.Matrix<double>;

namespace Bluebit.MatrixLibrary
{
    /// <summary>
    /// Sparse matrix stored as one column-sorted list of entries per row.
    /// </summary>
    public class SparseMatrix
    {
        private List<int>[] _columns = new List<int>[0];
        private List<double>[] _values = new List<double>[0];
        private int _cols;

        /// <summary>
        /// Builds a matrix from compressed-row arrays. rowStarts has one entry per row plus a
        /// closing one; the column count is the largest column index plus one. Repeated
        /// entries in a row are summed.
        /// </summary>
        public SparseMatrix(double[] values, int[] rowStarts, int[] columns)
        {
            int rows = rowStarts.Length - 1;
            Rows = rows;
            for (int i = 0; i < rows; i++)
            {
                for (int k = rowStarts[i]; k < rowStarts[i + 1]; k++)
                {
                    this[i, columns[k]] += values[k];
                    if (columns[k] >= _cols)
                    {
                        _cols = columns[k] + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Creates an empty rows by cols matrix.
        /// </summary>
        public SparseMatrix(int rows, int cols)
        {
            Rows = rows;
            _cols = cols;
        }

        /// <summary>
        /// Number of rows; setting it adds empty rows or drops trailing ones.
        /// </summary>
        public int Rows
        {
            get { return _columns.Length; }
            set
            {
                int old = _columns.Length;
                Array.Resize(ref _columns, value);
                Array.Resize(ref _values, value);
                for (int i = old; i < value; i++)
                {
                    _columns[i] = new List<int>();
                    _values[i] = new List<double>();
                }
            }
        }

        /// <summary>
        /// Number of columns; setting it only changes the reported size.
        /// </summary>
        public int Cols
        {
            get { return _cols; }
            set { _cols = value; }
        }

        /// <summary>
        /// Gets the element at row i, column j (zero when not stored), or stores a value there.
        /// </summary>
        public double this[int i, int j]
        {
            get
            {
                int k = _columns[i].BinarySearch(j);
                return k >= 0 ? _values[i][k] : 0.0;
            }
            set
            {
                int k = _columns[i].BinarySearch(j);
                if (k >= 0)
                {
                    _values[i][k] = value;
                }
                else
                {
                    _columns[i].Insert(~k, j);
                    _values[i].Insert(~k, value);
                }
            }
        }

        internal List<int> RowColumns(int i)
        {
            return _columns[i];
        }

        internal List<double> RowValues(int i)
        {
            return _values[i];
        }

        /// <summary>
        /// Sparse product, computed row by row with a dense accumulator.
        /// </summary>
        public static SparseMatrix operator *(SparseMatrix a, SparseMatrix b)
        {
            SparseMatrix result = new SparseMatrix(a.Rows, b.Cols);
            double[] sums = new double[b.Cols];
            int[] lastRow = new int[b.Cols];
            for (int j = 0; j < lastRow.Length; j++)
            {
                lastRow[j] = -1;
            }
            List<int> touched = new List<int>();
            for (int i = 0; i < a.Rows; i++)
            {
                touched.Clear();
                List<int> aColumns = a._columns[i];
                List<double> aValues = a._values[i];
                for (int p = 0; p < aColumns.Count; p++)
                {
                    double aik = aValues[p];
                    List<int> bColumns = b._columns[aColumns[p]];
                    List<double> bValues = b._values[aColumns[p]];
                    for (int q = 0; q < bColumns.Count; q++)
                    {
                        int j = bColumns[q];
                        if (lastRow[j] != i)
                        {
                            lastRow[j] = i;
                            sums[j] = aik * bValues[q];
                            touched.Add(j);
                        }
                        else
                        {
                            sums[j] += aik * bValues[q];
                        }
                    }
                }
                touched.Sort();
                List<int> rColumns = result._columns[i];
                List<double> rValues = result._values[i];
                rColumns.Capacity = touched.Count;
                rValues.Capacity = touched.Count;
                for (int t = 0; t < touched.Count; t++)
                {
                    rColumns.Add(touched[t]);
                    rValues.Add(sums[touched[t]]);
                }
            }
            return result;
        }

        /// <summary>
        /// Product with a dense matrix.
        /// </summary>
        public static Matrix operator *(SparseMatrix a, Matrix b)
        {
            int cols = b.Storage.ColumnCount;
            int inner = b.Storage.RowCount;
            double[] source = b.Storage.ToColumnMajorArray();
            double[] target = new double[a.Rows * cols];
            for (int i = 0; i < a.Rows; i++)
            {
                List<int> aColumns = a._columns[i];
                List<double> aValues = a._values[i];
                for (int c = 0; c < cols; c++)
                {
                    double sum = 0.0;
                    for (int p = 0; p < aColumns.Count; p++)
                    {
                        sum += aValues[p] * source[c * inner + aColumns[p]];
                    }
                    target[c * a.Rows + i] = sum;
                }
            }
            return new Matrix(DenseStorage.Build.DenseOfColumnMajor(a.Rows, cols, target));
        }

        /// <summary>
        /// Product with a vector.
        /// </summary>
        public static Vector operator *(SparseMatrix a, Vector b)
        {
            double[] source = b.Values;
            double[] target = new double[a.Rows];
            for (int i = 0; i < a.Rows; i++)
            {
                List<int> aColumns = a._columns[i];
                List<double> aValues = a._values[i];
                double sum = 0.0;
                for (int p = 0; p < aColumns.Count; p++)
                {
                    sum += aValues[p] * source[aColumns[p]];
                }
                target[i] = sum;
            }
            return new Vector(target);
        }
    }
}
