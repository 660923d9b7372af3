namespace GeoLaplace
{
    /// <summary>
    /// A directed edge from v1 to v2, used as a dictionary key.
    /// </summary>
    public struct Edge
    {
        public int v1;
        public int v2;

        public Edge(int v1, int v2)
        {
            this.v1 = v1;
            this.v2 = v2;
        }

        public override bool Equals(object obj)
        {
            return obj is Edge && ((Edge)obj).v1 == v1 && ((Edge)obj).v2 == v2;
        }

        public override int GetHashCode()
        {
            return v1 * 486187739 + v2;
        }
    }
}
