// Stand-in for the commercial Bluebit.MatrixLibrary: holds the eigenvectors computed by
// MathNet.Numerics for Eigen.

namespace Bluebit.MatrixLibrary
{
    /// <summary>
    /// Eigenvectors of a symmetric matrix, which are all real.
    /// </summary>
    public class EigenvectorMatrix
    {
        private readonly Matrix _vectors;

        internal EigenvectorMatrix(Matrix vectors)
        {
            _vectors = vectors;
        }

        /// <summary>
        /// The eigenvectors as a real matrix, eigenvector i in column i.
        /// </summary>
        public Matrix Real()
        {
            return _vectors;
        }
    }
}
