/*
 * Builds a corner table for a triangle mesh. Triangle t owns corners 3t, 3t+1 and 3t+2, and each
 * corner stores its vertex and the index of its opposite corner. The constructor pairs opposite
 * corners by hashing each corner's facing edge as an unordered vertex pair. The topological
 * operators start at a vertex's recorded corner and walk around its fan using n, p and o.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace GeoLaplace
{
    public class CornerTable : IEnumerable<CornerTable.Corner>
    {
        /// <summary>
        /// Corner i belongs to triangle i / 3.
        /// </summary>
        protected Corner[] _C;
        /// <summary>
        /// For each vertex, the last corner built at it. The fan walks below need a non-null entry
        /// for the vertex they are given.
        /// </summary>
        protected Corner[] _incidentCorner;
        /// <summary>
        /// Edges waiting for a partner, mapped to the corner facing them. An edge is removed when a
        /// second facing corner arrives, so afterwards only edges seen by an odd number of
        /// triangles remain.
        /// </summary>
        private Dictionary<CornerEdge, int> _edges;

        public Corner this[int index]
        {
            get { return _C[index]; }
        }
        public int Count
        {
            get { return _C.Length; }
        }
        /// <summary>
        /// Builds a new list on each read from the unmatched edges.
        /// </summary>
        public List<Line> Edges
        {
            get
            {
                List<Line> list = new List<Line>();
                foreach (CornerEdge ce in this._edges.Keys)
                    list.Add((Line)ce);
                return list;
            }
        }
        public CornerTable(TriangleMesh mesh)
            : this(mesh.Triangles, mesh.Points.Length)
        {
            
        }
        public CornerTable(Triangle[] triangles, int vertexCount)
        {
            // Only an initial capacity hint, and the dictionary grows as needed; 1200 vertices
            // give (int)Math.Sqrt(3600) = 60.
            _edges = new Dictionary<CornerEdge, int>((int)Math.Sqrt(3 * vertexCount));

            _C = new Corner[3 * triangles.Length];
            _incidentCorner = new Corner[vertexCount];

            int count = 0;
            int cornerIndex = 0;

            // Each triangle yields corners in V1, V2, V3 order, and each looks up the edge of the
            // other two vertices. For triangles (0,1,2) then (2,1,3), corner 0 waits on {1,2}, and
            // corner 5 (vertex 3) finds it, so 0 and 5 become mutual opposites.
            for (; count < triangles.Length; count++)
            {

                Triangle tri = triangles[count];

                _C[cornerIndex] = new Corner(this, cornerIndex, tri.V1);
                _incidentCorner[tri.V1] = _C[cornerIndex];
                CornerEdge e = new CornerEdge(tri.V2, tri.V3);
                if (_edges.ContainsKey(e))
                {
                    int op = _edges[e];
                    _C[op]._opposite = cornerIndex;
                    _C[cornerIndex]._opposite = op;
                    _edges.Remove(e);
                }
                else
                    _edges.Add(e, cornerIndex);

                cornerIndex++;
                _C[cornerIndex] = new Corner(this, cornerIndex, tri.V2);
                _incidentCorner[tri.V2] = _C[cornerIndex];
                e = new CornerEdge(tri.V1, tri.V3);
                if (_edges.ContainsKey(e))
                {
                    int op = _edges[e];
                    _C[op]._opposite = cornerIndex;
                    _C[cornerIndex]._opposite = op;
                    _edges.Remove(e);
                }
                else
                    _edges.Add(e, cornerIndex);

                cornerIndex++;
                _C[cornerIndex] = new Corner(this, cornerIndex, tri.V3);
                _incidentCorner[tri.V3] = _C[cornerIndex];
                e = new CornerEdge(tri.V1, tri.V2);
                if (_edges.ContainsKey(e))
                {
                    int op = _edges[e];
                    _C[op]._opposite = cornerIndex;
                    _C[cornerIndex]._opposite = op;
                    _edges.Remove(e);
                }
                else
                    _edges.Add(e, cornerIndex);

                cornerIndex++;
            }
        }

        public IEnumerator<Corner> GetEnumerator()
        {
            foreach (Corner item in _C)
                yield return item;
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #region TOPOLOGICAL OPERATORS

        /// <summary>
        /// Returns the vertex opposite v across triangle t, or -1 if that corner has no opposite;
        /// throws when v is not in t.
        /// </summary>
        public int GetOppositeVertex(int v, int t)
        {
            int c = 3 * t;
            if (this[c].v != v) c++;
            if (this[c].v != v) c++;

            if (this[c].v != v)
                throw new Exception("vertex not found in triangle");

            if (this[c].o != null) return this[c].o.v;
            else return -1;
        }
        /// <summary>
        /// Searches v's fan for the corner whose other two vertices are v2 and v3 in either order.
        /// Returns its opposite's vertex, or -1 when that corner has no opposite or no triangle
        /// matches.
        /// </summary>
        public int GetOppositeVertex(int v, int v2, int v3)
        {
            Corner iv =  _incidentCorner[v];
            if (iv.p.v == v2 && iv.n.v == v3)
            {
                if (iv.o != null) return iv.o.v;
                else return -1;
            }
            else if (iv.p.v == v3 && iv.n.v == v2)
            {
                if (iv.o != null) return iv.o.v;
                else return -1;
            }
            Corner c = null;
            // iv.p.o lies across the edge from v to iv.n. With consistently oriented triangles,
            // its .p is v's corner in that neighbour, so repeating this turns around v.
            if (iv.p.o != null) c = iv.p.o.p;
            // Ends back at iv for a closed fan, or at null on reaching a border edge.
            while(c != iv && c != null)
            {
                if (c.p.v == v2 && c.n.v == v3)
                {
                    if (c.o != null) return c.o.v;
                    else return -1;
                }
                else if (c.p.v == v3 && c.n.v == v2)
                {
                    if (c.o != null) return c.o.v;
                    else return -1;
                }
                if (c.p.o != null) c = c.p.o.p;
                else c = null;
            }

            // Only after a border is hit does the walk restart from iv the other way, via n.o.n.
            // It cannot loop because it ends at the other border.
            if (c == null)
            {
                if (iv.n.o != null) c = iv.n.o.n;
                while (c != null)
                {
                    if (c.p.v == v2 && c.n.v == v3)
                    {
                        if (c.o != null) return c.o.v;
                        else return -1;
                    }
                    else if (c.p.v == v3 && c.n.v == v2)
                    {
                        if (c.o != null) return c.o.v;
                        else return -1;
                    }
                    if (c.n.o != null) c = c.n.o.n;
                    else c = null;
                }
            }

            return -1;
        }

        /// <summary>
        /// Each triangle in the fan adds the vertex after v. On a border, iv.p and the far-side
        /// triangles' previous vertices are added too. An interior vertex in 6 triangles gives 6
        /// neighbours, and a border vertex in 2 triangles gives 3.
        /// </summary>
        public List<int> VertexNeighbours(int v)
        {
            List<int> neighbours = new List<int>();

            Corner iv = _incidentCorner[v];
            neighbours.Add(iv.n.v);
            Corner c = null;
            if (iv.p.o != null) c = iv.p.o.p;
            while (c != iv && c != null)
            {
                neighbours.Add(c.n.v);
                if (c.p.o != null) c = c.p.o.p;
                else c = null;
            }
            if (c == null)
            {
                neighbours.Add(iv.p.v);
                if (iv.n.o != null) c = iv.n.o.n;
                while (c != null)
                {
                    neighbours.Add(c.p.v);
                    if (c.n.o != null) c = c.n.o.n;
                    else c = null;
                }
            }
            return neighbours;
        }

        /// <summary>
        /// Same two-way walk as VertexNeighbours, so each triangle appears once in fan order.
        /// </summary>
        public List<int> IncidentTriangles(int v)
        {
            List<int> triangles = new List<int>();

            Corner iv = _incidentCorner[v];
            triangles.Add(iv.t);
            Corner c = null;
            if (iv.p.o != null) c = iv.p.o.p;
            while (c != iv && c != null)
            {
                triangles.Add(c.t);
                if (c.p.o != null) c = c.p.o.p;
                else c = null;
            }
            if (c == null)
            {
                if (iv.n.o != null) c = iv.n.o.n;
                while (c != null)
                {
                    triangles.Add(c.t);
                    if (c.n.o != null) c = c.n.o.n;
                    else c = null;
                }
            }
            return triangles;
        }

        /// <summary>
        /// Turns one way only: reaching a corner with no opposite means the fan is open.
        /// </summary>
        public bool isBorderVertex(int v)
        {
            Corner iv = _incidentCorner[v];
            Corner c = null;
            if (iv.p.o != null) c = iv.p.o.p;
            while (c != iv && c != null)
            {
                if (c.p.o != null) c = c.p.o.p;
                else c = null;
            }
            return c == null;
        }

        /// <summary>
        /// Same search as GetOppositeVertex(v, v2, v3), but returns the matching corner's own
        /// index, or -1.
        /// </summary>
        public int GetCornerIndex(int v, int v2, int v3)
        {
            Corner iv = _incidentCorner[v];
            if (iv.p.v == v2 && iv.n.v == v3)
            {
                return iv.i;
            }
            else if (iv.p.v == v3 && iv.n.v == v2)
            {
                return iv.i;
            }
            Corner c = null;
            if (iv.p.o != null) c = iv.p.o.p;
            while (c != iv && c != null)
            {
                if (c.p.v == v2 && c.n.v == v3)
                {
                    return c.i;
                }
                else if (c.p.v == v3 && c.n.v == v2)
                {
                    return c.i;
                }
                if (c.p.o != null) c = c.p.o.p;
                else c = null;
            }

            if (c == null)
            {
                if (iv.n.o != null) c = iv.n.o.n;
                while (c != null)
                {
                    if (c.p.v == v2 && c.n.v == v3)
                    {
                        return c.i;
                    }
                    else if (c.p.v == v3 && c.n.v == v2)
                    {
                        return c.i;
                    }
                    if (c.n.o != null) c = c.n.o.n;
                    else c = null;
                }
            }

            return -1;
        }

        #endregion
        #region CornerEdge

        private struct CornerEdge 
        {
            internal int v1, v2;
            private int hash;

            internal CornerEdge(int v1, int v2)
            {
                // Smaller index first, so (a,b) and (b,a) compare and hash alike.
                if (v1 < v2)
                {
                    this.v1 = v1;
                    this.v2 = v2;
                }
                else
                {
                    this.v1 = v2;
                    this.v2 = v1;
                }
                // {3,5} gives 3 + 65536 * 5 = 327683. Large indices can collide or wrap, but
                // Equals checks both vertices.
                hash = this.v1 + (1 << 16) * this.v2;
            }

            public override bool Equals(object obj)
            {
                CornerEdge other = (CornerEdge)obj;
                return this.v1 == other.v1 && this.v2 == other.v2;
            }
            public override int GetHashCode()
            {
                return hash;
            }
            public static implicit operator Line(CornerEdge e)
            {
                return new Line(e.v1, e.v2, true);
            }
        }

        #endregion
        public class Corner
        {
            private CornerTable _parent;
            private int _index;
            private int _vertex;
            /// <summary>
            /// Opposite corner's table index, or -1 if unpaired; only the CornerTable constructor
            /// sets it.
            /// </summary>
            internal int _opposite;

            public int t
            {
                get { return _index / 3; }
            }
            public int v
            {
                get { return _vertex; }
            }
            public int i
            {
                get { return _index; }
            }
            /// <summary>
            /// Opposite
            /// </summary>
            public Corner o
            {
                get
                {
                    if (_opposite >= 0)
                        return _parent._C[_opposite];
                    else
                        return null;
                }
            }
            /// <summary>
            /// Next
            /// </summary>
            public Corner n
            {
                // For corner 7 (triangle 2), n is 6 + (8 % 3) = 8 and p is 6 + (9 % 3) = 6. Corner
                // 8's n wraps to 6.
                get { return _parent._C[3 * t + ((_index + 1) % 3)]; }
            }
            /// <summary>
            /// Previous
            /// </summary>
            public Corner p
            {
                get { return _parent._C[3 * t + ((_index + 2) % 3)]; }
            }
            /// <summary>
            /// Left
            /// </summary>
            public Corner l
            {
                // Neighbour across the edge from this vertex to p; null on a border.
                get { return n.o; }
            }
            /// <summary>
            /// Right
            /// </summary>
            public Corner r
            {
                // Neighbour across the edge from this vertex to n; null on a border.
                get { return p.o; }
            }
            /// <summary>
            /// Swing
            /// </summary>
            public Corner s
            {
                // With consistently oriented triangles, the corner at this same vertex in the left
                // neighbour; null without one.
                get 
                {
                    Corner corner = this.l;
                    if (corner != null) return corner.n;
                    else return null;
                }
            }

            internal Corner(CornerTable parent, int index, int vertex)
            {
                _parent = parent;
                _index = index;
                _vertex = vertex;
                _opposite = -1;
            }

            public override string ToString()
            {
                return "Corner #" + _index + " [triangle " + (_index / 3) + ", vertex " + _vertex + "]";
            }
        }
    }
}
