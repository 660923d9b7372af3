// Stand-in for the commercial Bluebit.MatrixLibrary: a dense matrix handing the work to
// MathNet.Numerics.
using System;
using DenseStorage = MathNet.Numerics.LinearAlgebra.Matrix<double>;

namespace Bluebit.MatrixLibrary
{
    /// <summary>
    /// Dense matrix of doubles backed by a MathNet.Numerics matrix.
    /// </summary>
    public class Matrix : IDisposable
    {
        private readonly DenseStorage _storage;

        /// <summary>
        /// Creates a zero matrix of the given size.
        /// </summary>
        public Matrix(int rows, int cols)
        {
            _storage = DenseStorage.Build.Dense(rows, cols);
        }

        internal Matrix(DenseStorage storage)
        {
            _storage = storage;
        }

        internal DenseStorage Storage
        {
            get { return _storage; }
        }

        /// <summary>
        /// Gets or sets the element at row i, column j.
        /// </summary>
        public double this[int i, int j]
        {
            get { return _storage[i, j]; }
            set { _storage[i, j] = value; }
        }

        /// <summary>
        /// Number of rows.
        /// </summary>
        public int Rows
        {
            get { return _storage.RowCount; }
        }

        /// <summary>
        /// Returns the transpose as a new matrix.
        /// </summary>
        public Matrix Transpose()
        {
            return new Matrix(_storage.Transpose());
        }

        /// <summary>
        /// Returns the inverse of a square matrix.
        /// </summary>
        public Matrix Inverse()
        {
            return new Matrix(_storage.Inverse());
        }

        /// <summary>
        /// Solves this * X = b: exactly (LU) when square, in the least-squares sense (QR) when
        /// there are more rows than columns.
        /// </summary>
        public Matrix Solve(Matrix b)
        {
            if (_storage.RowCount == _storage.ColumnCount)
            {
                return new Matrix(_storage.LU().Solve(b._storage));
            }
            return new Matrix(_storage.QR().Solve(b._storage));
        }

        /// <summary>
        /// Dense matrix product.
        /// </summary>
        public static Matrix operator *(Matrix a, Matrix b)
        {
            return new Matrix(a._storage * b._storage);
        }

        /// <summary>
        /// Element-wise difference.
        /// </summary>
        public static Matrix operator -(Matrix a, Matrix b)
        {
            return new Matrix(a._storage - b._storage);
        }

        /// <summary>
        /// Does nothing; the storage is managed memory.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
