// Stand-in for the commercial Bluebit.MatrixLibrary: solves a sparse symmetric positive
// definite system, handing the factorization to CSparse.
using System;
using System.Collections.Generic;
using CSparse;
using CSparse.Double.Factorization;
using DenseStorage = MathNet.Numerics.LinearAlgebra.Matrix<double>;

namespace Bluebit.MatrixLibrary
{
    /// <summary>
    /// Sparse Cholesky solver: factorizes a symmetric positive definite matrix once and reuses
    /// the factor for every right-hand side.
    /// </summary>
    public class SparseSolver : IDisposable
    {
        private SparseCholesky _cholesky;
        private readonly int _size;

        /// <summary>
        /// Factorizes the given square symmetric positive definite matrix.
        /// </summary>
        public SparseSolver(SparseMatrix matrix)
        {
            _size = matrix.Rows;
            _cholesky = SparseCholesky.Create(ToCompressedColumns(matrix), ColumnOrdering.MinimumDegreeAtPlusA);
        }

        /// <summary>
        /// Solves for each column of b and returns the solutions as the columns of a new matrix.
        /// </summary>
        public Matrix Solve(Matrix b)
        {
            int cols = b.Storage.ColumnCount;
            double[] source = b.Storage.ToColumnMajorArray();
            double[] target = new double[_size * cols];
            double[] input = new double[_size];
            double[] result = new double[_size];
            for (int c = 0; c < cols; c++)
            {
                Array.Copy(source, c * _size, input, 0, _size);
                _cholesky.Solve(input, result);
                Array.Copy(result, 0, target, c * _size, _size);
            }
            return new Matrix(DenseStorage.Build.DenseOfColumnMajor(_size, cols, target));
        }

        /// <summary>
        /// Solves for the vector b.
        /// </summary>
        public Vector Solve(Vector b)
        {
            double[] result = new double[_size];
            _cholesky.Solve(b.Values, result);
            return new Vector(result);
        }

        /// <summary>
        /// Releases the factorization.
        /// </summary>
        public void Dispose()
        {
            _cholesky = null;
        }

        private static CSparse.Double.SparseMatrix ToCompressedColumns(SparseMatrix matrix)
        {
            int rows = matrix.Rows;
            int cols = matrix.Cols;
            int[] columnPointers = new int[cols + 1];
            for (int i = 0; i < rows; i++)
            {
                List<int> rowColumns = matrix.RowColumns(i);
                for (int p = 0; p < rowColumns.Count; p++)
                {
                    columnPointers[rowColumns[p] + 1]++;
                }
            }
            for (int j = 0; j < cols; j++)
            {
                columnPointers[j + 1] += columnPointers[j];
            }

            int[] next = (int[])columnPointers.Clone();
            int[] rowIndices = new int[columnPointers[cols]];
            double[] values = new double[columnPointers[cols]];
            for (int i = 0; i < rows; i++)
            {
                List<int> rowColumns = matrix.RowColumns(i);
                List<double> rowValues = matrix.RowValues(i);
                for (int p = 0; p < rowColumns.Count; p++)
                {
                    int k = next[rowColumns[p]]++;
                    rowIndices[k] = i;
                    values[k] = rowValues[p];
                }
            }
            return new CSparse.Double.SparseMatrix(rows, cols, values, rowIndices, columnPointers);
        }
    }
}
