/*
 * Checks ObjLoader against small OBJ texts written to disk, ObjSaver by a save-and-load round
 * trip, and RemoveComplexVertices on two triangles that meet only at one vertex. The loader tests
 * expect zero-based indices, every face form with texture and normal indices, and removal of
 * unreferenced vertices and repeated faces.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GeoLaplace.Tests
{
    public class ObjTests
    {
        [Fact]
        public void FaceFormsWithTextureAndNormalIndicesLoad()
        {
            TestMeshes.WorkingDirectory();
            // The faces use the v/vt/vn, v//vn, bare v and v/vt forms. OBJ indices count from 1,
            // so face 1 2 4 must become triangle 0 1 3 in some rotation.
            File.WriteAllText("t.obj", "# tetrahedron\nv 0 0 0\nv 1.5 0 0\nv 0 1 0\nv 0 0 -2.25\nvt 0 0\nvn 0 0 1\nf 1/1/1 3/1/1 2/1/1\nf 1//1 2//1 4//1\nf 2 3 4\nf 1/1 4/1 3/1\n");
            TriangleMesh mesh = new ObjLoader().Execute("t.obj");
            Assert.Equal(new[] { 0.0, 1.5, 0, 0 }, mesh.Points.Select(p => p.X));
            Assert.Equal(-2.25, mesh.Points[3].Z);
            Assert.Equal(4, mesh.Triangles.Length);
            Assert.Contains(mesh.Triangles, t => t.V1 == 0 && t.V2 == 1 && t.V3 == 3 || t.V1 == 1 && t.V2 == 3 && t.V3 == 0 || t.V1 == 3 && t.V2 == 0 && t.V3 == 1);
        }

        [Fact]
        public void UnusedVertexAndDuplicatedFaceAreRemoved()
        {
            TestMeshes.WorkingDirectory();
            // The third vertex, (9,9,9), is in no face, and f 2 5 1 is f 1 2 5 rotated, so four
            // points and two triangles remain.
            File.WriteAllText("d.obj", "v 0 0 0\nv 1 0 0\nv 9 9 9\nv 0 1 0\nv 1 1 0\nf 1 2 5\nf 1 5 4\nf 2 5 1\n");
            TriangleMesh mesh = new ObjLoader().Execute("d.obj");
            Assert.Equal(4, mesh.Points.Length);
            Assert.DoesNotContain(mesh.Points, p => p.X == 9);
            Assert.Equal(2, mesh.Triangles.Length);
        }

        [Fact]
        public void ComplexVertexIsSplitAndAVertexInNoFaceIsSkipped()
        {
            TriangleMesh mesh = TestMeshes.Mesh(new[] { new Point3D(0, 0, 0), new Point3D(1, 0, 0), new Point3D(0, 1, 0), new Point3D(-1, 0, 0), new Point3D(0, -1, 0), new Point3D(9, 9, 9) },
                new[] { new Triangle(0, 1, 2), new Triangle(0, 3, 4) });
            mesh.initCornerTable();
            // Vertex 0 joins two triangles that share no edge. Splitting it adds one copy, so 6
            // points become 7, with (9,9,9) left in place, and vertex 0 ends up in a single
            // triangle.
            mesh.RemoveComplexVertices();
            Assert.Equal(7, mesh.Points.Length);
            Assert.Equal(1, mesh.Triangles.Count(t => t.V1 == 0 || t.V2 == 0 || t.V3 == 0));
        }

        [Fact]
        public void SavedMeshLoadsBackUnchanged()
        {
            TestMeshes.WorkingDirectory();
            TriangleMesh mesh = TestMeshes.Grid(4, 3, t: 0.3);
            // A third, a very small magnitude and a long mantissa check that the saved text keeps
            // full precision, since points are compared exactly.
            mesh.Points[5] = new Point3D(1.0 / 3, -2e-300, 123456.789012345);
            ObjSaver saver = new ObjSaver();
            saver.FileName = "s.obj";
            saver.Execute(mesh);
            TriangleMesh loaded = new ObjLoader().Execute("s.obj");
            Assert.Equal(mesh.Points, loaded.Points);
            Assert.Equal(mesh.Triangles.Select(t => t.V1 + " " + t.V2 + " " + t.V3).OrderBy(k => k), loaded.Triangles.Select(t => t.V1 + " " + t.V2 + " " + t.V3).OrderBy(k => k));
        }
    }
}
