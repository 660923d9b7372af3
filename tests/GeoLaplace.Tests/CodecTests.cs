using System;
using System.Linq;
using Xunit;

namespace GeoLaplace.Tests
{
    /// <summary>
    /// The parallelogram codec and the STED measure.
    /// </summary>
    public class CodecTests
    {
        [Fact]
        public void ParallelogramCodecDecodesTheEncodersResult()
        {
            TestMeshes.WorkingDirectory();
            TriangleMesh average;
            TriangleMesh[] frames = TestMeshes.Sequence(5, out average);
            foreach (TriangleMesh frame in frames)
            {
                frame.initCornerTable();
                frame.swapComponentFirstTriangles();
            }
            CompressorIxrito compressor = new CompressorIxrito();
            compressor.FileName = "ixrito.dat";
            compressor.Execute(frames, new double[] { 15, 20, 8 }, true);

            TriangleMesh[] decoded = new DecompressorIxrito().Execute("ixrito.dat");
            int[] map = TestMeshes.ReadMap("map.txt");
            Assert.Equal(frames.Length, decoded.Length);
            for (int f = 0; f < frames.Length; f++)
                for (int v = 0; v < map.Length; v++)
                    Assert.True((compressor.Result[f].Points[v] - decoded[f].Points[map[v]]).Abs() < 1e-9);
            Assert.True(compressor.MSE < 1e-4, "MSE " + compressor.MSE);
        }

        [Fact]
        public void StedIsZeroForTheSameSequenceAndGrowsWithNoise()
        {
            TriangleMesh average;
            TriangleMesh[] frames = TestMeshes.Sequence(5, out average);
            Func<double, TriangleMesh[]> noisy = amount =>
            {
                Random random = new Random(7);
                return frames.Select(m => TestMeshes.Mesh(m.Points.Select(p => new Point3D(p.X + amount * (random.NextDouble() - 0.5), p.Y, p.Z + amount * (random.NextDouble() - 0.5))), m.Triangles)).ToArray();
            };
            Assert.Equal(0, new STEDComparer().GetDistortion(frames, frames));
            double small = new STEDComparer().GetDistortion(frames, noisy(0.001));
            double large = new STEDComparer().GetDistortion(frames, noisy(0.01));
            Assert.True(small > 0 && large > small, small + " " + large);
        }
    }
}
