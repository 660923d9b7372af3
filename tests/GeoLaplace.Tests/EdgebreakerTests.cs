/*
 * Round-trips mesh connectivity through EdgebreakerCompressor and EdgebreakerDecompressor on a
 * memory stream for a set of shapes, and checks CornerTable's opposite-vertex lookup at a border.
 * Both sides report vertices through firstTriangleEventHandler and newVectorEventHandler. The test
 * logs the vertex index from each event in order and pairs the two logs position by position into
 * a map from input numbering to decoded numbering. That map must be a permutation under which the
 * two triangle sets agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace GeoLaplace.Tests
{
    /// <summary>
    /// EdgebreakerCompressor → stream → EdgebreakerDecompressor, paired by their event orders as
    /// MeshCompressorSorkine pairs them.
    /// </summary>
    public class EdgebreakerTests
    {
        /// <summary>
        /// The shapes cover closed, bordered, holed, cylinder and torus topology, two components,
        /// and a lone triangle both on its own and as the last component.
        /// </summary>
        public static IEnumerable<object[]> Meshes()
        {
            yield return new object[] { "closed sphere", TestMeshes.Sphere(7, 5) };
            yield return new object[] { "open grid", TestMeshes.Grid(5, 4) };
            yield return new object[] { "grid with inner hole", TestMeshes.Grid(7, 6, skip: (i, j) => i == 3 && j == 2) };
            yield return new object[] { "cylinder", TestMeshes.Grid(6, 4, true) };
            yield return new object[] { "torus", TestMeshes.Grid(7, 5, true, true) };
            yield return new object[] { "two components", TestMeshes.Union(TestMeshes.Sphere(5, 4), TestMeshes.Grid(3, 2)) };
            TriangleMesh triangle = TestMeshes.Mesh(new[] { new Point3D(0, 0, 0), new Point3D(1, 0, 0), new Point3D(0, 1, 0) }, new[] { new Triangle(0, 1, 2) });
            yield return new object[] { "single triangle", triangle };
            yield return new object[] { "lone triangle last", TestMeshes.Union(TestMeshes.Grid(3, 2), triangle) };
        }

        [Theory]
        [MemberData(nameof(Meshes))]
        public void DecodedConnectivityEqualsTheInputUpToRenumbering(string name, TriangleMesh mesh)
        {
            mesh.initCornerTable();
            // Corner table first, then the component first triangles, before encoding.
            mesh.swapComponentFirstTriangles();
            List<int> encoded = new List<int>(), decoded = new List<int>();

            MemoryStream s = new MemoryStream();
            EdgebreakerCompressor compressor = new EdgebreakerCompressor();
            compressor.OutputStream = s;
            compressor.firstTriangleEventHandler += (o, e) => AddTriangle(encoded, e);
            compressor.newVectorEventHandler += (o, e) => encoded.Add(((TopologyEventData)e).CornerVertexIndex);
            compressor.Run(mesh.Triangles, mesh.Points.Length);

            s.Position = 0;
            EdgebreakerDecompressor decompressor = new EdgebreakerDecompressor();
            decompressor.InputStream = s;
            decompressor.firstTriangleEventHandler += (o, e) => AddTriangle(decoded, e);
            decompressor.newVectorEventHandler += (o, e) => decoded.Add(((TopologyEventData)e).CornerVertexIndex);
            Triangle[] triangles = decompressor.Run();

            Assert.Equal(encoded.Count, decoded.Count);
            int[] map = Enumerable.Repeat(-1, mesh.Points.Length).ToArray();
            for (int i = 0; i < encoded.Count; i++)
            {
                // An input vertex reported more than once must pair with the same decoded vertex
                // every time; otherwise the two event orders do not correspond.
                Assert.True(map[encoded[i]] == -1 || map[encoded[i]] == decoded[i], name + ": events disagree");
                map[encoded[i]] = decoded[i];
            }
            // The sorted map must be exactly 0..n-1. This means every input vertex was reported,
            // and no two input vertices went to one decoded index.
            Assert.Equal(Enumerable.Range(0, mesh.Points.Length), map.OrderBy(v => v));
            // Triangles are renamed through map and compared as sorted keys. Key keeps
            // orientation, so a flipped triangle fails.
            Assert.Equal(mesh.Triangles.Select(t => Key(map[t.V1], map[t.V2], map[t.V3])).OrderBy(k => k), triangles.Select(t => Key(t.V1, t.V2, t.V3)).OrderBy(k => k));
        }

        [Fact]
        public void OppositeVertexAcrossTheBorderIsMinusOne()
        {
            CornerTable table = new CornerTable(new[] { new Triangle(0, 1, 2), new Triangle(2, 1, 3) }, 4);
            Assert.Equal(3, table.GetOppositeVertex(0, 0));
            Assert.Equal(-1, table.GetOppositeVertex(1, 0));
            // Only edge 1-2 is shared, so the one lookup that finds a vertex returns 3, the far
            // vertex of the neighbouring triangle. The others face border edges and give -1.
            Assert.Equal(-1, table.GetOppositeVertex(2, 0, 1));
        }

        private static void AddTriangle(List<int> order, EventArgs e)
        {
            TopologyEventData data = (TopologyEventData)e;
            // Left, right, then corner vertex. Both logs use this same order, so positions line up
            // in the pairing.
            order.Add(data.LeftCornerVertexIndex);
            order.Add(data.RightCornerVertexIndex);
            order.Add(data.CornerVertexIndex);
        }

        /// <summary>
        /// An oriented triangle as text, rotated to start at its smallest vertex.
        /// </summary>
        private static string Key(int a, int b, int c)
        {
            // Example: Key(5, 2, 7) recurses to Key(2, 7, 5) and returns "2 7 5". Rotation keeps
            // the cyclic order, so Key(2, 5, 7) gives a different key.
            if (b < a && b < c)
                return Key(b, c, a);
            if (c < a && c < b)
                return Key(c, a, b);
            return a + " " + b + " " + c;
        }
    }
}
