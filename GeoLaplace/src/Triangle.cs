namespace GeoLaplace
{
    /// <summary>
    /// Three vertex indices of a face, in winding order.
    /// </summary>
    public struct Triangle
    {
        public int V1;
        public int V2;
        public int V3;

        public Triangle(int v1, int v2, int v3)
        {
            V1 = v1;
            V2 = v2;
            V3 = v3;
        }
    }
}
