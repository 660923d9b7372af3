using System;

namespace GeoLaplace
{
    /// <summary>
    /// A face key equal for the same three vertices in any order or winding.
    /// </summary>
    public struct UnorientedTriangle
    {
        private int a, b, c;

        public UnorientedTriangle(int v1, int v2, int v3)
        {
            a = Math.Min(v1, Math.Min(v2, v3));
            c = Math.Max(v1, Math.Max(v2, v3));
            b = v1 + v2 + v3 - a - c;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is UnorientedTriangle))
                return false;
            UnorientedTriangle other = (UnorientedTriangle)obj;
            return a == other.a && b == other.b && c == other.c;
        }

        public override int GetHashCode()
        {
            return (a * 486187739 + b) * 486187739 + c;
        }
    }
}
