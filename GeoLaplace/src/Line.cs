namespace GeoLaplace
{
    /// <summary>
    /// An edge between two vertices, used as a dictionary key. An oriented line (the default)
    /// equals only a line with the same direction; an unoriented one equals (V1, V2) and (V2, V1).
    /// </summary>
    public struct Line
    {
        public int V1;
        public int V2;
        private bool oriented;

        public Line(int v1, int v2)
            : this(v1, v2, true)
        {
        }

        public Line(int v1, int v2, bool oriented)
        {
            V1 = v1;
            V2 = v2;
            this.oriented = oriented;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Line))
                return false;
            Line other = (Line)obj;
            if (oriented != other.oriented)
                return false;
            if (V1 == other.V1 && V2 == other.V2)
                return true;
            return !oriented && V1 == other.V2 && V2 == other.V1;
        }

        public override int GetHashCode()
        {
            if (oriented || V1 < V2)
                return V1 * 486187739 + V2;
            return V2 * 486187739 + V1;
        }
    }
}
