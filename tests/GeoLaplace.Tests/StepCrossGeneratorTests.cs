/*
 * Checks that StepCrossGenerator searches three parameter ranges against the delta compressor on a
 * four-frame test sequence. Rate runs the compressor once with a fixed parameter triple and
 * returns its bpfv. Search sets the range strings, parses them, applies the target options, then
 * runs the search with a fresh compressor on the same average mesh.
 */
using System.IO;
using Xunit;

namespace GeoLaplace.Tests
{
    public class StepCrossGeneratorTests
    {
        private static double Rate(TriangleMesh[] frames, TriangleMesh average, double[] p)
        {
            CompressorDeltaIxritoGeometrical cmpr = new CompressorDeltaIxritoGeometrical();
            cmpr.avgMesh = average;
            // Output goes to a throwaway MemoryStream, and only bpfv is read after Execute.
            cmpr.Execute(frames, p, new MemoryStream());
            return cmpr.bpfv;
        }

        private static double[] Search(TriangleMesh[] frames, TriangleMesh average, string b, string qb, string qc, bool useTarget, double target, bool upwards)
        {
            StepCrossGenerator search = new StepCrossGenerator();
            search.RangeB = b;
            search.RangeQB = qb;
            search.RangeQC = qc;
            // ParseRanges runs after all three range strings are set.
            search.ParseRanges();
            search.UseTargetRate = useTarget;
            search.TargetRate = target;
            search.Upwards = upwards;
            CompressorDeltaIxritoGeometrical cmpr = new CompressorDeltaIxritoGeometrical();
            cmpr.avgMesh = average;
            cmpr.EncodeDuringTraversal = true;
            return search.Execute(cmpr, frames);
        }

        [Fact]
        public void SearchStopsOnTheAskedSideOfTheTargetRate()
        {
            TriangleMesh average;
            TriangleMesh[] frames = TestMeshes.Sequence(4, out average);
            double low = Rate(frames, average, new double[] { 4, 15, 0 });
            double high = Rate(frames, average, new double[] { 4, 15, 6 });
            // The two rates differ only in the third parameter (0 vs 6), so the target lies midway
            // between them.
            double target = (low + high) / 2;

            double[] up = Search(frames, average, "4:2:1000", "15:1:40", "0:1:40", true, target, true);
            Assert.True(Rate(frames, average, up) >= target);
            double[] down = Search(frames, average, "4:2:1000", "15:1:40", "0:1:40", true, target, false);
            Assert.True(Rate(frames, average, down) < target);
        }

        [Fact]
        public void BasisSizeNeverPassesThreeTimesTheFrameCount()
        {
            TriangleMesh average;
            TriangleMesh[] frames = TestMeshes.Sequence(4, out average);
            // With four frames the cap is 3 x 4 = 12, so a start of 8 stops at 12.
            Assert.Equal(new double[] { 12, 15, 1 }, Search(frames, average, "8:2:1000", "15:1:15", "0:1:1", false, 0, false));
            // A start of 70 also comes back as 12.
            Assert.Equal(12, Search(frames, average, "70:2:1000", "21:1:21", "8:1:8", true, 1e9, true)[0]);
        }
    }
}
