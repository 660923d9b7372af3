// Stand-in for the commercial Bluebit.MatrixLibrary: eigen-decomposition of a symmetric
// matrix, handing the work to MathNet.Numerics.
using System;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace Bluebit.MatrixLibrary
{
    /// <summary>
    /// Eigenvalues and eigenvectors of a symmetric matrix, sorted by decreasing eigenvalue.
    /// </summary>
    public class Eigen : IDisposable
    {
        /// <summary>
        /// Decomposes the given symmetric matrix.
        /// </summary>
        public Eigen(Matrix matrix)
        {
            Evd<double> evd = matrix.Storage.Evd(Symmetricity.Symmetric);
            int n = matrix.Rows;
            double[] lambdas = new double[n];
            int[] order = new int[n];
            for (int i = 0; i < n; i++)
            {
                lambdas[i] = evd.EigenValues[i].Real;
                order[i] = i;
            }
            Array.Sort(order, (x, y) =>
            {
                int c = lambdas[y].CompareTo(lambdas[x]);
                return c != 0 ? c : x.CompareTo(y);
            });

            Matrix vectors = new Matrix(n, n);
            Vector values = new Vector(n);
            for (int c = 0; c < n; c++)
            {
                values[c] = lambdas[order[c]];
                for (int r = 0; r < n; r++)
                {
                    vectors[r, c] = evd.EigenVectors[r, order[c]];
                }
            }
            Eigenvectors = new EigenvectorMatrix(vectors);
            Eigenvalues = new EigenvalueVector(values);
        }

        /// <summary>
        /// Eigenvectors, eigenvector i in column i.
        /// </summary>
        public EigenvectorMatrix Eigenvectors { get; }

        /// <summary>
        /// Eigenvalues, largest first.
        /// </summary>
        public EigenvalueVector Eigenvalues { get; }

        /// <summary>
        /// Does nothing; the results are managed memory.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
