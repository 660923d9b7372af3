// Stand-in for the commercial Bluebit.MatrixLibrary: a plain dense vector used with the
// MathNet.Numerics/CSparse backed matrix types.
using System;

namespace Bluebit.MatrixLibrary
{
    /// <summary>
    /// Dense vector of doubles.
    /// </summary>
    public class Vector : IDisposable
    {
        private readonly double[] _values;

        /// <summary>
        /// Creates a zero vector of length n.
        /// </summary>
        public Vector(int n)
        {
            _values = new double[n];
        }

        internal Vector(double[] values)
        {
            _values = values;
        }

        internal double[] Values
        {
            get { return _values; }
        }

        /// <summary>
        /// Gets or sets element i.
        /// </summary>
        public double this[int i]
        {
            get { return _values[i]; }
            set { _values[i] = value; }
        }

        /// <summary>
        /// Number of elements.
        /// </summary>
        public int Length
        {
            get { return _values.Length; }
        }

        /// <summary>
        /// Copies an array into a new vector.
        /// </summary>
        public static explicit operator Vector(double[] values)
        {
            return new Vector((double[])values.Clone());
        }

        /// <summary>
        /// Does nothing; the storage is managed memory.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
