/*
 * Runs the encoder and decoder programs through their non-public static Main methods, called by
 * reflection, and captures console output. It then checks decoded OBJ frames against the inputs
 * through the vertex map, and checks the usage and warning texts. The encoder is the referenced
 * Program type; the decoder is found in the GLDecoder assembly, loaded by name. out.gl, map.txt
 * and the decoded directory are relative paths in the current directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace GeoLaplace.Tests
{
    /// <summary>
    /// Both programs as their users run them, through their Main methods. Paths use
    /// the usage text's backslash before the prefix, which needs MONO_IOMAP=all under Mono.
    /// </summary>
    public class ProgramTests
    {
        private static string Encode(params string[] args)
        {
            return Run(typeof(Program), args);
        }

        private static string Decode(params string[] args)
        {
            return Run(Assembly.Load("GLDecoder").GetType("DormeDex.Program"), args);
        }

        private static string Run(Type program, string[] args)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is redirected only for the call and restored in finally, so a Main
            // that throws still leaves the real console in place. Invoke wraps such an exception
            // in TargetInvocationException.
            Console.SetOut(output);
            try
            {
                program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// With the full basis (B = 3 x 5 frames) the error stays within a few quantization
        /// steps: QC 10 gives a step of about 0.09 / 2^10 = 9e-5 here.
        /// </summary>
        [Theory]
        [InlineData(0.0005, "-c", "15", "20", "10")]
        [InlineData(0.0005, "-c", "15", "20", "10", "-pa")]
        [InlineData(0.0005, "-c", "15", "20", "10", "-tl")]
        [InlineData(0.0005, "-c", "15", "20", "10", "-sp")]
        [InlineData(0.03)]
        public void DecodedFramesMatchTheInputThroughTheMap(double bound, params string[] options)
        {
            string dir = TestMeshes.WorkingDirectory();
            TestMeshes.WriteSequence(dir, 5);
            // Arguments follow the usage text: average mesh, directory\prefix, target file,
            // bitrate 12, then any options.
            string output = Encode(new[] { Path.Combine(dir, "avg.obj"), Path.Combine(dir, "frames") + "\\frame", "out.gl", "12" }.Concat(options).ToArray());
            Assert.Contains("Encoding average mesh", output);

            Directory.CreateDirectory("decoded");
            using (File.OpenRead("out.gl"))
                Decode("out.gl", "decoded\\f");
            int[] map = TestMeshes.ReadMap("map.txt");
            ObjLoader loader = new ObjLoader();
            for (int f = 0; f < 5; f++)
            {
                TriangleMesh original = loader.Execute(Path.Combine(dir, "frames", "frame" + f.ToString("0000") + ".obj"));
                TriangleMesh decoded = loader.Execute(Path.Combine("decoded", "f" + f.ToString("0000") + ".obj"));
                // A frame's error is its largest point distance over all mapped vertices. Frames
                // are named with a four-digit index, from 0000 to 0004.
                double error = Enumerable.Range(0, map.Length).Max(v => (original.Points[v] - decoded.Points[map[v]]).Abs());
                // Runs without -c are held to the looser bound 0.03.
                Assert.True(error < bound, "frame " + f + " error " + error);
            }
        }

        [Fact]
        public void UsageTextsAndTooFewFramesWarning()
        {
            Assert.Contains("GLCoder <avgmesh.obj> <directory>\\prefix <targetfile> <bitrate> [options]", Encode());
            Assert.Contains("GLDecoder <filename> <directory>\\prefix", Decode());

            string dir = TestMeshes.WorkingDirectory();
            TestMeshes.WriteSequence(dir, 3);
            // Three frames, one fewer than the four required, must trigger the warning.
            Assert.Contains("Warning: At least 4 input frames are required for compression", Encode(Path.Combine(dir, "avg.obj"), Path.Combine(dir, "frames") + "\\frame", "out.gl", "1"));
        }
    }
}
