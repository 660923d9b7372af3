using System;

namespace GeoLaplace
{
    /// <summary>
    /// A point or vector in 3D; a value type, so a copy must be stored back after changing it.
    /// </summary>
    public struct Point3D
    {
        public double X;
        public double Y;
        public double Z;

        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3D operator -(Point3D a, Point3D b)
        {
            return new Point3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        /// <summary>
        /// Euclidean length of the vector.
        /// </summary>
        public double Abs()
        {
            return Math.Sqrt(DotProduct(this));
        }

        public double DotProduct(Point3D p)
        {
            return X * p.X + Y * p.Y + Z * p.Z;
        }
    }
}
