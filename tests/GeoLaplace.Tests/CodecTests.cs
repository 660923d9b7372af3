/*
 * Round-trips three mesh codecs through files and a memory stream, and checks the STED distortion
 * measure. Each codec test builds meshes with TestMeshes, encodes with one object and decodes with
 * a fresh one. It then compares the encoder's own reconstructed result with the decoded data point
 * by point, so it checks that the two sides agree, not coding loss. Meshes for the parallelogram
 * and average-mesh encoders first get initCornerTable and then swapComponentFirstTriangles, in
 * that order.
 */
using System;
using System.IO;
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

            TriangleMesh[] decoded;
            using (File.OpenRead("ixrito.dat"))
                decoded = new DecompressorIxrito().Execute("ixrito.dat");
            // map.txt, read back from the current directory after the run, gives for each input
            // vertex v its index map[v] in the decoded frames.
            int[] map = TestMeshes.ReadMap("map.txt");
            Assert.Equal(frames.Length, decoded.Length);
            for (int f = 0; f < frames.Length; f++)
                for (int v = 0; v < map.Length; v++)
                    Assert.True((compressor.Result[f].Points[v] - decoded[f].Points[map[v]]).Abs() < 1e-9);
            // Coding loss is checked separately, through the encoder's MSE.
            Assert.True(compressor.MSE < 1e-4, "MSE " + compressor.MSE);
        }

        [Fact]
        public void TutteLaplacianWithPredictionDecodesTheEncodersResult()
        {
            TestMeshes.WorkingDirectory();
            TriangleMesh average;
            TriangleMesh[] frames = TestMeshes.Sequence(5, out average);
            CompressorDeltaIxritoGeometrical encoder = new CompressorDeltaIxritoGeometrical();
            encoder.avgMesh = average;
            encoder.Laplacian = CompressorDeltaIxritoGeometrical.LaplacianType.Tutte;
            encoder.EncodeDuringTraversal = true;
            encoder.Execute(frames, new double[] { 15, 20, 10 }, new FileStream("tutte.dat", FileMode.Create));

            CompressorDeltaIxritoGeometrical decoder = new CompressorDeltaIxritoGeometrical();
            // The decoder is given the same average mesh as the encoder.
            decoder.avgMesh = average;
            TriangleMesh[] decoded;
            using (FileStream input = File.OpenRead("tutte.dat"))
                decoded = decoder.Decode(input);
            // No vertex map is read here, so decoded points are compared index for index in the
            // average mesh's numbering.
            for (int f = 0; f < frames.Length; f++)
                for (int v = 0; v < average.Points.Length; v++)
                    Assert.True((encoder.result[f].Points[v] - decoded[f].Points[v]).Abs() < 1e-9);
        }

        [Fact]
        public void AverageMeshCodecDropsAVertexInNoTriangle()
        {
            TestMeshes.WorkingDirectory();
            TriangleMesh mesh = TestMeshes.Grid(4, 3);
            // Appends a 21st point that no triangle uses; the assertions below expect the grid to
            // supply the other 20.
            mesh.Points = mesh.Points.Concat(new[] { new Point3D(9, 9, 9) }).ToArray();
            mesh.initCornerTable();
            mesh.swapComponentFirstTriangles();
            MeshCompressorSorkine encoder = new MeshCompressorSorkine();
            encoder.QD = 5;
            encoder.input = mesh;
            encoder.FileName = "avg.dat";
            encoder.Execute();
            // The encoder's stream is closed before the file is reopened for reading.
            encoder.fs.Close();

            TriangleMesh decoded;
            using (FileStream input = File.OpenRead("avg.dat"))
                decoded = new MeshCompressorSorkine().Decode(input);
            Assert.Equal(20, decoded.Points.Length);
            // The appended point maps to -1, so it is dropped. Each of the 20 others must land
            // within 0.05 of its input position under QD 5.
            Assert.Equal(-1, encoder.map[20]);
            Assert.Equal(encoder.result.Points, decoded.Points);
            for (int v = 0; v < 20; v++)
                Assert.True((mesh.Points[v] - decoded.Points[encoder.map[v]]).Abs() < 0.05);
        }

        /// <summary>
        /// With 20 samples and stride 8 the kept samples are 0, 8 and 16 and the tail is 17 to 19.
        /// </summary>
        [Fact]
        public void SubsampledBasisKeepsTheLastKeptSampleAndTheTail()
        {
            PCA pca = new PCA();
            pca.Basis = new[] { Enumerable.Range(0, 20).Select(i => Math.Sin(i)).ToArray() };
            pca.Means = Enumerable.Range(0, 20).Select(i => 0.01 * i * i).ToArray();
            // Takes a copy of the means before encoding, so the check compares against the values
            // as they were set.
            double[] means = pca.Means.ToArray();
            MemoryStream stream = new MemoryStream();
            pca.EncodeBasisCobra1D(1, 1e-4, stream, new[] { 1.0 }, 8);

            stream.Position = 0;
            // A new PCA decodes from the start of the same stream. Only the kept samples and the
            // tail are checked, to within 1e-3.
            PCA decoded = new PCA(stream, 0);
            foreach (int i in new[] { 0, 8, 16, 17, 18, 19 })
                Assert.True(Math.Abs(means[i] - decoded.Means[i]) < 1e-3, "sample " + i + ": " + decoded.Means[i]);
        }

        [Fact]
        public void StedIsZeroForTheSameSequenceAndGrowsWithNoise()
        {
            TriangleMesh average;
            TriangleMesh[] frames = TestMeshes.Sequence(5, out average);
            // Moves X and Z of every point by up to half of amount either way, and keeps Y and the
            // triangles. Each call creates Random(7) afresh, so the 0.01 noise is exactly ten
            // times the 0.001 noise, point by point.
            Func<double, TriangleMesh[]> noisy = amount =>
            {
                Random random = new Random(7);
                return frames.Select(m => TestMeshes.Mesh(m.Points.Select(p => new Point3D(p.X + amount * (random.NextDouble() - 0.5), p.Y, p.Z + amount * (random.NextDouble() - 0.5))), m.Triangles)).ToArray();
            };
            Assert.Equal(0, new STEDComparer().GetDistortion(frames, frames));
            double small = new STEDComparer().GetDistortion(frames, noisy(0.001));
            double large = new STEDComparer().GetDistortion(frames, noisy(0.01));
            // Identical sequences must give exactly zero, and the tenfold noise must give the
            // larger distortion.
            Assert.True(small > 0 && large > small, small + " " + large);
        }
    }
}
