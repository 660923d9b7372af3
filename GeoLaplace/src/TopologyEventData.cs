using System;

namespace GeoLaplace
{
    /// <summary>
    /// Vertices and triangles of one Edgebreaker traversal step, as raised by its events.
    /// </summary>
    public class TopologyEventData : EventArgs
    {
        public int CornerVertexIndex { get; set; }
        public int LeftCornerVertexIndex { get; set; }
        public int RightCornerVertexIndex { get; set; }
        public int OpositeCornerVertexIndex { get; set; }
        public int NewTriangleIndex { get; set; }
        public int LastTriangleIndex { get; set; }
    }
}
