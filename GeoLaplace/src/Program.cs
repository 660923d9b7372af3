/*
 * Command-line front end for compressing an animated triangle-mesh sequence whose frames share one
 * connectivity. Main loads and encodes an average mesh first. It then loads every frame, renumbers
 * it with the encoder's vertex map and gives it the encoded average mesh's triangles. Finally it
 * runs CompressorDeltaIxritoGeometrical, using either the three values given with -c or the ones
 * StepCrossGenerator picks for the target rate. Both stages write through encoder.fs, so the
 * average mesh comes before the sequence data in one stream, and Decode reads them back in that
 * same order.
 */
using System;
using System.Text;
using System.IO;

namespace GeoLaplace
{
    public class Program
    {
        static void Main(string[] args)
        {
            // Four positional arguments are required: average mesh, directory-and-prefix, output
            // file and bitrate. Options are picked out only by the scan below.
            if (args.Length < 4)
            {
                System.Console.WriteLine("Geometric Laplacian Encoder");
                System.Console.WriteLine("------------------------------------------");
                System.Console.WriteLine("(c) 2014 Example University");
                System.Console.WriteLine("");
                System.Console.WriteLine("Usage:");
                System.Console.WriteLine("GLCoder <avgmesh.obj> <directory>\\prefix <targetfile> <bitrate> [options]");
                System.Console.WriteLine("");
                System.Console.WriteLine("Compresses a sequence of meshes in the given directory using the target bitrate.");
                System.Console.WriteLine("");
                System.Console.WriteLine("Aditional options:");
                System.Console.WriteLine(" -pa   Use precise anchors (slower compression, higher efficiency)");
                System.Console.WriteLine(" -tl   Use Tutte Laplacian instead of default MVC");
                System.Console.WriteLine(" -sp   Skip prediction (faster, lower efficiency)");
                System.Console.WriteLine(" -c <B> <QB> <QC>  Set configuration (see readme.txt)");
                System.Console.WriteLine("");
                System.Console.WriteLine("The average mesh should be prepared using the avgmesh utility.");
                System.Console.WriteLine("The meshes should be stored in the OBJ format");
                System.Console.WriteLine("The meshes should be numbered with four digit numbers, starting with 0000");
                System.Console.WriteLine("Note that the target bitrate is not achieved exactly.");
                System.Console.WriteLine("Reasonable distortion is usually obtained with bitrates of 0.5-1.0 bpfv");
                System.Console.WriteLine("");
                System.Console.WriteLine("Please report errors to Jan Novak, jan.novak@mail.example");
                System.Console.WriteLine("This software is published for demonstration purposes only.");
                System.Console.WriteLine("For commercial applications please contact us.");
                System.Console.WriteLine("If you use this software in research, please cite papers listed in readme.txt");
                return;
            }

            bool preciseAnchors = false;
            bool tutteLaplacian = false;
            bool skipPrediction = false;
            bool setConfig = false;
            bool noOpt = false;
            double[] bparams = null;

            // A fresh NumberFormatInfo with "." as the decimal separator makes the -c values and
            // the bitrate parse the same way whatever the current culture.
            System.Globalization.NumberFormatInfo invariant = new System.Globalization.NumberFormatInfo();
            invariant.NumberDecimalSeparator = ".";

            // Every argument, including the positional ones, is compared with each flag, and
            // strings that match none are ignored.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "-pa")
                    preciseAnchors = true;
                if (a == "-tl")
                    tutteLaplacian = true;
                if (a == "-sp")
                    skipPrediction = true;
                // -c must be followed by three numbers, stored in order as B, QB and QC. The loop
                // then visits those three values as well, but they match no flag.
                if (a == "-c")
                {
                    setConfig = true;
                    bparams = new double[3];
                    bparams[0] = double.Parse(args[i + 1], invariant);
                    bparams[1] = double.Parse(args[i + 2], invariant);
                    bparams[2] = double.Parse(args[i + 3], invariant);
                }
                // -dn is not listed in the usage text; it selects the second set of search ranges
                // below.
                if (a == "-dn")
                    noOpt = true;
            }

            string magFN = args[0];

            System.Console.WriteLine("Loading average mesh");
            ObjLoader ol = new ObjLoader();
            var magTM = ol.Execute(magFN);

            System.Console.WriteLine("Encoding average mesh");
            MeshCompressorSorkine encoder = new MeshCompressorSorkine();
            encoder.QD = 5;
            encoder.input = magTM;
            encoder.FileName = args[2];
            // Geometry is encoded only for the MVC Laplacian, and the decoder reads this flag back
            // to decide whether to apply PrecisionHack.
            encoder.EncodeGeometry = !tutteLaplacian;
            encoder.Execute();

            // The encoder's result goes through PrecisionHack with its Delta so the sequence is
            // coded against the same average mesh that Decode rebuilds with its own PrecisionHack
            // call; the two must stay paired.
            if (!tutteLaplacian)
            {
                encoder.result.PrecisionHack(encoder.Delta);
            }

            // The frame count is the number of files in the directory part of args[1], everything
            // before the last backslash. So that directory must hold only the frame files, and
            // args[1] must contain a backslash.
            string[] fns = Directory.GetFiles(args[1].Substring(0, args[1].LastIndexOf('\\')));
            // With fewer than four frames the run stops after the average mesh has already been
            // encoded.
            if (fns.Length < 4)
            {
                System.Console.WriteLine("Warning: At least 4 input frames are required for compression");
                return;
            }

            int TMCount = fns.Length;
            string prefix = args[1];

            System.Console.WriteLine("Parsing");
            TriangleMesh[] input = new TriangleMesh[TMCount];

            // Frames are loaded as prefix plus a four-digit index, e.g. prefix "dir\frame" and i =
            // 7 give "dir\frame0007.obj". Files must therefore run consecutively from 0000 to
            // TMCount - 1.
            for (int i = 0; i < TMCount; i++)
            {
                input[i] = ol.Execute(prefix + i.ToString("0000") + ".obj");

                //renumber the OBJ
                input[i] = encoder.renumber(input[i], encoder.map);

                //change the faceset to the new one (for stability)
                input[i].Triangles = encoder.result.Triangles;
            }

            //do the main job
            CompressorDeltaIxritoGeometrical cmpr = new CompressorDeltaIxritoGeometrical();
            cmpr.RandomAnchors = !preciseAnchors;
            cmpr.avgMesh = encoder.result;
            cmpr.EncodeDuringTraversal = !skipPrediction;

            double[] bestB = null;
            // With Tutte, EncodeDuringTraversal is forced off whatever -sp says.
            if (tutteLaplacian)
            {
                cmpr.Laplacian = CompressorDeltaIxritoGeometrical.LaplacianType.Tutte;
                cmpr.EncodeDuringTraversal = false;
            }
            else
                cmpr.Laplacian = CompressorDeltaIxritoGeometrical.LaplacianType.MVC;

            // With -c the search is skipped and the given B, QB and QC go straight to the
            // compressor.
            if (setConfig)
            {
                cmpr.Execute(input, bparams, encoder.fs);
            }
            else
            {
                // Both branches search for parameters that meet TargetRate from args[3]. They
                // differ only in the range strings given to StepCrossGenerator and in Upwards.
                if (noOpt)
                {
                    StepCrossGenerator sg = new StepCrossGenerator();
                    sg.RangeB = "70:2:1000";
                    sg.RangeQB = "21:1:40";
                    sg.RangeQC = "8:1:40";
                    sg.ParseRanges();
                    sg.UseTargetRate = true;
                    sg.TargetRate = double.Parse(args[3], invariant);
                    sg.Upwards = true;

                    // bestB holds the chosen B, QB and QC in that order. Execute then runs once
                    // more with these values to write the final sequence into encoder.fs.
                    bestB = sg.Execute(cmpr, input);
                    
                    //now use the selected params
                    cmpr.Execute(input, bestB, encoder.fs);
                    Console.WriteLine("Final configuration: B:{0} QB:{1} QC:{2}", bestB[0], bestB[1], bestB[2]);
                }
                else
                {
                    StepCrossGenerator sg = new StepCrossGenerator();
                    sg.RangeB = "10:5:1000";
                    sg.RangeQB = "15:1:40";
                    sg.RangeQC = "0:1:40";
                    sg.ParseRanges();
                    sg.UseTargetRate = true;
                    sg.TargetRate = double.Parse(args[3], invariant);
                    sg.Upwards = false;

                    bestB = sg.Execute(cmpr, input);

                    cmpr.Execute(input, bestB, encoder.fs);
                    Console.WriteLine("Final configuration: B:{0} QB:{1} QC:{2}", bestB[0], bestB[1], bestB[2]);
                }
            }
        }

        /// <summary>
        /// Decodes an input stream using a baseMesh
        /// </summary>
        /// <param name="args"></param>
        public static void Decode(string[] args)
        {
            if (args.Length < 2)
            {
                System.Console.WriteLine("Geometric Laplacian Decoder - reference implementation");
                System.Console.WriteLine("------------------------------------------");
                System.Console.WriteLine("(c) 2014 Example University");
                System.Console.WriteLine("");
                System.Console.WriteLine("Usage:");
                System.Console.WriteLine("GLDecoder <filename> <directory>\\prefix");
                System.Console.WriteLine("");
                System.Console.WriteLine("Decodes a sequence of meshes from a file into the given directory");
                System.Console.WriteLine("The meshes will be stored in the OBJ format");
                System.Console.WriteLine("");
                System.Console.WriteLine("Please report errors to Jan Novak, jan.novak@mail.example");
                System.Console.WriteLine("This software is published for demonstration purposes only.");
                System.Console.WriteLine("For commercial applications please contact us.");
                System.Console.WriteLine("If you use this software in research, please cite papers listed in readme.txt");
                return;
            }

            // The average mesh and then the sequence are read from one open stream, in the order
            // Main wrote them. fs is closed only after cmpr.Decode, so the second read continues
            // where the first stopped.
            MeshCompressorSorkine encoder = new MeshCompressorSorkine();
            FileStream fs = new FileStream(args[0], FileMode.Open, FileAccess.Read);
            TriangleMesh avgmesh = encoder.Decode(fs);
            // EncodeGeometry is restored by encoder.Decode, so PrecisionHack runs exactly when the
            // encoder ran it.
            if (encoder.EncodeGeometry)
                avgmesh.PrecisionHack(encoder.Delta); //needed for decoding

            Console.WriteLine("Decoding");
            CompressorDeltaIxritoGeometrical cmpr = new CompressorDeltaIxritoGeometrical();
            cmpr.avgMesh = avgmesh;
            TriangleMesh[] rec = cmpr.Decode(fs);
            fs.Close();

            string prefix = args[1];

            Console.WriteLine("Saving");
            ObjSaver os = new ObjSaver();

            for (int i = 0; i < rec.Length; i++)
            {
                // Output names mirror the encoder's input naming, e.g. frame 12 becomes args[1] +
                // "0012.obj".
                os.FileName = args[1] + i.ToString("0000") + ".obj";
                os.Execute(rec[i]);
            }
        }
    }
}
