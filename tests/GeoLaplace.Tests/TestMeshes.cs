using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GeoLaplace.Tests
{
    /// <summary>
    /// Generated meshes and animated sequences for the tests, and a scratch working directory
    /// (the codecs write map.txt into the current directory).
    /// </summary>
    static class TestMeshes
    {
        /// <summary>
        /// A curved grid of (nx + 1) x (ny + 1) vertices; wrapX / wrapY glue opposite sides
        /// (cylinder, torus) and skip leaves a quad out (holes).
        /// </summary>
        public static TriangleMesh Grid(int nx, int ny, bool wrapX = false, bool wrapY = false, Func<int, int, bool> skip = null, double t = 0)
        {
            int cx = wrapX ? nx : nx + 1, cy = wrapY ? ny : ny + 1;
            List<Point3D> points = new List<Point3D>();
            for (int j = 0; j < cy; j++)
                for (int i = 0; i < cx; i++)
                {
                    double x = (double)i / nx, y = (double)j / ny;
                    points.Add(new Point3D(x + 0.02 * Math.Sin(t + 3 * y), y, 0.15 * Math.Sin(3 * x + t) * Math.Cos(2 * y) + 0.05 * Math.Sin(5 * y - t) + 0.1 * (x - 0.5) * (x - 0.5)));
                }
            List<Triangle> triangles = new List<Triangle>();
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    if (skip != null && skip(i, j))
                        continue;
                    int a = j * cx + i, b = j * cx + (i + 1) % cx, c = (j + 1) % cy * cx + i, d = (j + 1) % cy * cx + (i + 1) % cx;
                    triangles.Add(new Triangle(a, b, d));
                    triangles.Add(new Triangle(a, d, c));
                }
            return Mesh(points, triangles);
        }

        /// <summary>
        /// A closed genus-0 mesh: a UV sphere with one vertex at each pole.
        /// </summary>
        public static TriangleMesh Sphere(int nu, int nv)
        {
            List<Point3D> points = new List<Point3D> { new Point3D(0, 0, 1) };
            for (int j = 1; j < nv; j++)
                for (int i = 0; i < nu; i++)
                {
                    double th = Math.PI * j / nv, ph = 2 * Math.PI * i / nu;
                    points.Add(new Point3D(Math.Sin(th) * Math.Cos(ph), Math.Sin(th) * Math.Sin(ph), Math.Cos(th)));
                }
            points.Add(new Point3D(0, 0, -1));
            Func<int, int, int> id = (i, j) => 1 + (j - 1) * nu + i % nu;
            List<Triangle> triangles = new List<Triangle>();
            for (int i = 0; i < nu; i++)
            {
                triangles.Add(new Triangle(0, id(i, 1), id(i + 1, 1)));
                triangles.Add(new Triangle(points.Count - 1, id(i + 1, nv - 1), id(i, nv - 1)));
                for (int j = 1; j < nv - 1; j++)
                {
                    triangles.Add(new Triangle(id(i, j), id(i, j + 1), id(i + 1, j + 1)));
                    triangles.Add(new Triangle(id(i, j), id(i + 1, j + 1), id(i + 1, j)));
                }
            }
            return Mesh(points, triangles);
        }

        public static TriangleMesh Mesh(IEnumerable<Point3D> points, IEnumerable<Triangle> triangles)
        {
            TriangleMesh mesh = new TriangleMesh();
            mesh.Points = points.ToArray();
            mesh.Triangles = triangles.ToArray();
            return mesh;
        }

        public static TriangleMesh Union(TriangleMesh a, TriangleMesh b)
        {
            int o = a.Points.Length;
            return Mesh(a.Points.Concat(b.Points), a.Triangles.Concat(b.Triangles.Select(t => new Triangle(t.V1 + o, t.V2 + o, t.V3 + o))));
        }

        /// <summary>
        /// Frames of a moving bumpy grid of 12 x 12 vertices, and their per-vertex average.
        /// </summary>
        public static TriangleMesh[] Sequence(int frames, out TriangleMesh average)
        {
            TriangleMesh[] sequence = new TriangleMesh[frames];
            for (int f = 0; f < frames; f++)
                sequence[f] = Grid(11, 11, t: Math.PI * f / frames);
            average = Mesh(Enumerable.Range(0, sequence[0].Points.Length).Select(v => new Point3D(
                sequence.Average(m => m.Points[v].X), sequence.Average(m => m.Points[v].Y), sequence.Average(m => m.Points[v].Z))), sequence[0].Triangles);
            return sequence;
        }

        /// <summary>
        /// Writes the average mesh as avg.obj and the frames as frames/frame0000.obj, ... into
        /// dir.
        /// </summary>
        public static void WriteSequence(string dir, int frames)
        {
            TriangleMesh average;
            TriangleMesh[] sequence = Sequence(frames, out average);
            Directory.CreateDirectory(Path.Combine(dir, "frames"));
            ObjSaver saver = new ObjSaver();
            saver.FileName = Path.Combine(dir, "avg.obj");
            saver.Execute(average);
            for (int f = 0; f < frames; f++)
            {
                saver.FileName = Path.Combine(dir, "frames", "frame" + f.ToString("0000") + ".obj");
                saver.Execute(sequence[f]);
            }
        }

        /// <summary>
        /// Reads map.txt: input vertex to decoder vertex.
        /// </summary>
        public static int[] ReadMap(string fileName)
        {
            return File.ReadAllLines(fileName).Select(l => int.Parse(l.Split('\t')[1], CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// A fresh directory that becomes the working directory.
        /// </summary>
        public static string WorkingDirectory()
        {
            string dir = Path.Combine(Path.GetTempPath(), "geolaplace-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            return dir;
        }
    }
}
