// Stand-in for the commercial Bluebit.MatrixLibrary: holds the eigenvalues computed by
// MathNet.Numerics for Eigen.

namespace Bluebit.MatrixLibrary
{
    /// <summary>
    /// Eigenvalues of a symmetric matrix, which are all real.
    /// </summary>
    public class EigenvalueVector
    {
        private readonly Vector _values;

        internal EigenvalueVector(Vector values)
        {
            _values = values;
        }

        /// <summary>
        /// The eigenvalues as a real vector.
        /// </summary>
        public Vector Real()
        {
            return _values;
        }
    }
}
