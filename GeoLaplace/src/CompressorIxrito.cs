/*
 * Compresses a sequence of meshes that share one connectivity and vertex count, writes the result
 * to a file and rebuilds an approximation to measure its error. Execute turns every vertex into a
 * trajectory over all frames, projects it onto a PCA basis and quantizes the coefficients. The
 * Edgebreaker compressor then walks the first frame's triangles and raises events: encodeTriangle
 * codes the first triangle directly, and predictAndEncode codes every later vertex as a
 * parallelogram prediction plus a residual. Both handlers write reconstructed values back into
 * trajectories, so later predictions use what a decoder would have. Execute then writes the
 * arithmetic coded residuals and the connectivity, decodes the coefficients and sets MSE and Bpfv.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Bluebit.MatrixLibrary;
using System.ComponentModel;

namespace GeoLaplace
{
    /// <summary>
    /// Implementation of the coding of Dynamic Meshes using linear prediction
    /// </summary>
    public class CompressorIxrito
    {

        #region Declarations

        /// <summary>
        /// Default output path; Execute creates the file or truncates an existing one.
        /// </summary>
        private string fileName = "data.dat";

        private TriangleMesh[] result;
        private double bpfv;

        // data need in the tread Execute() of PCA
        private double[][] trajectories;
        /// <summary>
        /// Built on the first Execute from that call's trajectories and backed up; later calls
        /// restore that basis instead of computing a new one.
        /// </summary>
        private PCA pca;

        #region Parameters

        /// <summary>
        /// Number of PCA coefficients kept per vertex, and also the number of residual blocks
        /// written.
        /// </summary>
        private int baseSize = 50;

        /// <summary>
        /// The basis is coded with step 1 / 2^basisQ; for example, 20 gives a step of about 9.5e-7.
        /// </summary>
        private double basisQ = 20;

        /// <summary>
        /// Coefficient quantization interval is avgEdgeLength / 2^quantizationBits; Math.Pow allows
        /// fractional values.
        /// </summary>
        private double quantizationBits = 5;

        #endregion




        /// <summary>
        /// Stays zero until the first Execute computes it; after that it is cached, so later inputs
        /// reuse that first value.
        /// </summary>
        private double avgEdgeLength;
        /// <summary>
        /// Vertex indices in the order the encoding events visit them; pairs position by position
        /// with decodeOrder to build the map.
        /// </summary>
        private List<int> encodeOrder;
        private List<int> decodeOrder;
        private double mse = 0;

        // For the base information        
        private List<int> firstTriangles;
        /// <summary>
        /// One list per coefficient index, filled by predictAndEncode; each list becomes its own
        /// arithmetic coded block.
        /// </summary>
        private List<int>[] residuals;

        private IQuantizer quantizer;


        /// <summary>
        /// Unique edges of the first frame's triangles, held only while getAvgEdgeLength runs; the
        /// values are unused placeholders.
        /// </summary>
        private Dictionary<Line, Object> edges;




        #endregion


        #region Properties

        [Description("Name of the file to write to.")]
        public string FileName
        {
            get { return this.fileName; }
            set
            {
                this.fileName = value;
            }
        }

        /// <summary>
        /// Approximation of the mesh sequence
        /// </summary>
        public TriangleMesh[] Result
        {
            get { return result; }
            set { result = value; }
        }

        /// <summary>
        /// Bits per vertex
        /// </summary>
        public double Bpfv
        {
            get { return bpfv; }
            set { bpfv = value; }
        }

        public int BaseSize
        {
            get { return this.baseSize; }
            set { this.baseSize = value; }
        }

        public double BasisQ
        {
            get { return this.basisQ; }
            set { this.basisQ = value; }
        }

        public double QuantizationBits
        {
            get { return this.quantizationBits; }
            set { this.quantizationBits = value; }
        }

        #endregion


        #region Treads

        /// <summary>
        /// Rebuilds a full trajectory from one vertex's coefficient vector; ThreadedExecution calls
        /// it once per vertex.
        /// </summary>
        private double[] Decode(double[] encoded, params object[] parameters)
        {
            return this.pca.Decode(encoded);
        }




        #endregion

        // Execution definition
        public void Execute(TriangleMesh[] input, double[] parameters, bool saveMap)
        {
            //Parsing Params

            this.baseSize = (int)parameters[0];
            // parameters[0] was truncated into baseSize above; [1] and [2] are taken as doubles.
            this.basisQ = parameters[1];
            this.quantizationBits = parameters[2];


            #region Write to the file
            FileStream quantizedStream = null;

            try
            {
                // The writes follow a fixed order: point count, interval, basis data, the first
                // triangle block, baseSize residual blocks, and then the connectivity. Any reader
                // must consume them in this order.
                quantizedStream = new FileStream(this.fileName, FileMode.Create);
                BinaryWriter binWriter = new BinaryWriter(quantizedStream);



                // Initialisation
                this.trajectories = null;

                // input[0] must exist, and every frame is indexed up to the first frame's point
                // count.
                int meshCount = input.Length;
                // Numbers of the vertex is the same in all the mesh of the mesh sequence
                int pointCount = input[0].Points.Length;


                // Header: the point count as a 4-byte little-endian int.
                binWriter.Write(pointCount);

                //Srconding data_trajectories
                this.initTrajectories(input, meshCount, pointCount);

                //Basis
                if (this.pca == null)
                {
                    System.Console.WriteLine("PCA");
                    this.pca = new PCA();
                    this.pca.Data = trajectories;
                    this.pca.ComputeBasis();
                    this.pca.BackupBasis();
                }
                else
                {
                    // Reuses the basis from the first call, ignoring whether this input's
                    // trajectories differ.
                    this.pca.RestoreBasis();
                }




                // Quantizer creation (for the edge legth compute here)
                Triangle[] triangles = input[0].Triangles;
                //Edge length in the first  framework
                if (avgEdgeLength == 0)
                    avgEdgeLength = this.getAvgEdgeLength(triangles, input);


                // Q
                double Q = Math.Pow(2, this.quantizationBits);
                double interval = 0;

                // Example: average edge 0.64 with quantizationBits 5 gives Q = 32 and an interval
                // of 0.02.
                interval = this.avgEdgeLength / Q;


                this.quantizer = new UniformQuantizer(interval);


                //Writing the quantizer interval
                binWriter.Write(interval);

                #region Coefficients

                //getCoefs thread
                ThreadedExecution<double[], double[]> exec = new ThreadedExecution<double[], double[]>(this.trajectories, new ThreadedExecution<double[], double[]>.ExecBody(GetCoefs));
                // Projects each trajectory onto the basis in parallel, giving one coefficient row
                // per vertex in vertex order.
                double[][] newCoefs = exec.Execute();

                // Teh new trjectories, free memory
                this.trajectories = newCoefs;


                // Encoding trjectories
                double tmp = Math.Pow(2, this.basisQ);
               
                this.pca.EncodeBasisCobra(quantizedStream, this.baseSize, 1 / tmp, this.trajectories);
                #endregion



                // These lists must exist before compressor.Run, because its event handlers append
                // to them.
                this.residuals = new List<int>[this.baseSize];
                for (int i = 0; i < this.baseSize; i++)
                {
                    this.residuals[i] = new List<int>();
                }
                this.firstTriangles = new List<int>();



                // We need the fit array indexes to recover the original array, because the decoder write the vertex in the decoding order
                this.encodeOrder = new List<int>();


                #region Edgebreaker

                // Using memory stream to save the encodig order


                // Output using mamory stream
                MemoryStream mstream = new MemoryStream();
                // Connectivity goes to mstream rather than the file, so it can be written after
                // the residual blocks and replayed later for the map.
                EdgebreakerCompressor compressor = new EdgebreakerCompressor();
                compressor.OutputStream = mstream;
                compressor.firstTriangleEventHandler += new EventHandler(encodeTriangle);
                compressor.newVectorEventHandler += new EventHandler(predictAndEncode);
                // Some encode

                compressor.Run(triangles, pointCount);

                #endregion
                // Arithmetic codification of the residuals
                ArithCoder.encode(firstTriangles.ToArray(), quantizedStream);

                // One block per coefficient index; ArithCoder starts each block with fresh models.
                for (int i = 0; i < this.baseSize; i++)
                    ArithCoder.encode(residuals[i].ToArray(), quantizedStream);



                // Copy the connectivity
                // Gets the length
                mstream.Position = 0;
                // Connectivity is written last, after all residual blocks.
                mstream.WriteTo(quantizedStream);



                // Trajectories reconstruction Thread using Thread pool
                ThreadedExecution<double[], double[]> calling = new ThreadedExecution<double[], double[]>(this.trajectories, new ThreadedExecution<double[], double[]>.ExecBody(Decode));


                // The coefficients decoded here are the quantized values the handlers wrote back,
                // so the reconstruction carries the quantization loss.
                double[][] decodedCoefs = calling.Execute();


                // Update
                this.trajectories = decodedCoefs;




                // Result condifuration
                if (this.result == null)
                {
                    // Allocated only once; every mesh shares the first frame's triangle array, and
                    // later calls overwrite the points in place.
                    this.result = new TriangleMesh[input.Length];


                    for (int i = 0; i < meshCount; i++)
                    {
                        #region Create a new mesh
                        TriangleMesh mesh = new TriangleMesh();
                        mesh.Triangles = triangles;
                        mesh.Points = new Point3D[pointCount];

                        this.result[i] = mesh;
                        #endregion
                    }
                }


                // Accumulates squared point distances over all frames and vertices.
                this.MSE = 0;


                // Recover the mesh
                for (int i = 0; i < meshCount; i++)
                {
                    Point3D[] points = result[i].Points;

                    for (int j = 0; j < pointCount; j++)
                    {
                        // Point 3D creation
                        Point3D p = new Point3D(this.trajectories[j][i * 3], this.trajectories[j][i * 3 + 1], this.trajectories[j][i * 3 + 2]);

                        // Update the point
                        points[j] = p;

                        // Some quality statitics are comuted in this stage
                        Point3D err = p - input[i].Points[j];
                        // err · err is the squared Euclidean distance between the reconstructed
                        // and original point.
                        this.MSE += err.DotProduct(err);
                    }
                }


                // Dividing by the frame and point counts gives the mean squared distance per
                // vertex per frame. Bpfv below is total file bytes × 8 over points × frames; for
                // example, 12,500 bytes for 1000 points and 10 frames gives 10 bits.
                MSE /= meshCount;
                MSE /= pointCount;


                //*********        Some statistics

                // Compression performance bits per fram Bpfv

                bpfv = (8.0 * quantizedStream.Position) / (pointCount * input.Length);

                // Select if the map is going to be calculated, ussed only for the visualization module
                if (saveMap == true)
                {
                    // Replays the saved connectivity through the decompressor to learn which index
                    // the decoder assigns to each vertex.
                    this.decodeOrder = new List<int>();
                    #region Edgebreaker
                    EdgebreakerDecompressor decompressor = new EdgebreakerDecompressor();

                    mstream.Position = 0;

                    decompressor.InputStream = mstream;
                    decompressor.firstTriangleEventHandler += new EventHandler(decodeFirstTriangle);
                    decompressor.newVectorEventHandler += new EventHandler(decodeVertex);
                    decompressor.Run();
                    #endregion

                    // Vertices that no encoding event reached keep -1.
                    int[] map = new int[pointCount];

                    for (int i = 0; i < map.Length; i++)
                        map[i] = -1;



                    for (int i = 0; i < this.encodeOrder.Count; i++)
                    {
                        // The i-th vertex the encoder visited is the i-th one the decoder
                        // produces, so this pairs original and decoded indices. It relies on both
                        // lists having the same length and order of events.
                        map[encodeOrder[i]] = this.decodeOrder[i];
                    }


                    // Written to the working directory, one line per original index: the index, a
                    // tab, then its decoded index.
                    using (StreamWriter wr = new StreamWriter("map.txt"))
                    {
                        for (int i = 0; i < map.Length; i++)
                            wr.WriteLine(i + "\t" + map[i]);
                    }
                }
            }
            finally
            {
                if (quantizedStream != null)
                    quantizedStream.Close();
            }



            #endregion
        }

        /// <summary>
        /// Mirrors predictAndEncode, which adds only the corner vertex for each new vertex event.
        /// </summary>
        private void decodeVertex(object sender, EventArgs args)
        {
            TopologyEventData eventData = (TopologyEventData)args;

            int p2 = eventData.CornerVertexIndex;
            decodeOrder.Add(p2);
        }

        /// <summary>
        /// Adds left, right and corner vertices in the same order encodeTriangle adds them to
        /// encodeOrder.
        /// </summary>
        private void decodeFirstTriangle(object sender, EventArgs args)
        {
            // New triangle in the input stream
            int p0, p1, p2;
            TopologyEventData eventData = (TopologyEventData)args;

            p0 = eventData.LeftCornerVertexIndex;
            p1 = eventData.RightCornerVertexIndex;
            p2 = eventData.CornerVertexIndex;

            decodeOrder.Add(p0);
            decodeOrder.Add(p1);
            decodeOrder.Add(p2);

        }

        #region Some properties

        public double MSE
        {
            get
            {
                return this.mse;
            }
            set
            {
                this.mse = value;
            }
        }

        #endregion

        #region Treads
        /// <summary>
        /// Projects one trajectory onto the basis, keeping baseSize coefficients.
        /// </summary>
        private double[] GetCoefs(double[] data, params object[] parameters)
        {
            return this.pca.GetCoefs(data, this.baseSize);
        }

        #endregion






        #region Edgebreaker

        /// <summary>
        /// The first triangle has no neighbours to predict from, so its coefficients are quantized
        /// directly.
        /// </summary>
        private void encodeTriangle(object source, EventArgs args)
        {
            int p0, p1, p2;
            TopologyEventData eventData = (TopologyEventData)args;

            p0 = eventData.LeftCornerVertexIndex;
            p1 = eventData.RightCornerVertexIndex;
            p2 = eventData.CornerVertexIndex;



            // Indices are interleaved p0, p1, p2 for each coefficient, giving 3 × baseSize entries
            // per event. Each value is replaced by its restored one so predictions from these
            // vertices match the decoder.
            for (int i = 0; i < this.baseSize; i++)
            {
                int q0 = this.quantizer.Quantize(this.trajectories[p0][i]);
                this.firstTriangles.Add(q0);
                this.trajectories[p0][i] = this.quantizer.Restore(q0);

                int q1 = this.quantizer.Quantize(this.trajectories[p1][i]);
                this.firstTriangles.Add(q1);
                this.trajectories[p1][i] = this.quantizer.Restore(q1);

                int q2 = this.quantizer.Quantize(this.trajectories[p2][i]);
                this.firstTriangles.Add(q2);
                this.trajectories[p2][i] = this.quantizer.Restore(q2);

            }

            encodeOrder.Add(p0);
            encodeOrder.Add(p1);
            encodeOrder.Add(p2);



        }

        /// <summary>
        /// Parallelogram prediction: the new corner vertex is predicted from the two vertices of
        /// the shared edge and the vertex opposite it in the known triangle.
        /// </summary>
        private void predictAndEncode(object sender,EventArgs args)
        {
            int p0, p1, p2, op;

            TopologyEventData eventData = (TopologyEventData)args;

            p1 = eventData.LeftCornerVertexIndex;
            p2 = eventData.RightCornerVertexIndex;
            p0 = eventData.CornerVertexIndex;
            op = eventData.OpositeCornerVertexIndex;


            for (int i = 0; i < this.baseSize; i++)
            {
                // Linear prediction
                double predictedPoint = this.trajectories[p1][i] + this.trajectories[p2][i] - this.trajectories[op][i];

                // Difference, the error we need to encode
                double residual = this.trajectories[p0][i] - predictedPoint;


                // Quantize and encode
                int index = this.quantizer.Quantize(residual);
                // Residuals for coefficient i go to list i, so each block holds one coefficient
                // across all predicted vertices in visiting order.
                this.residuals[i].Add(index);

                // And update the positon with the quantized error. This is the reconstructed point (dequantized) not the original
                this.trajectories[p0][i] = predictedPoint + this.quantizer.Restore(index);

            }

            // One entry per predicted vertex, matching the single decodeOrder entry in
            // decodeVertex.
            encodeOrder.Add(p0);
        }


        #endregion




        #region Trajectories
        /// <summary>
        /// [000 0000 1111 1111 2222 2222]
        /// </summary>
        private void initTrajectories(TriangleMesh[] input, int meshCount, int pointCount)
        {
            // One row per vertex holding x, y, z for frame 0, then frame 1, and so on; for
            // example, frame 2's y sits at index 7.
            this.trajectories = new double[pointCount][];

            // Trajectory creation in the shape of line, not vertex array
            for (int j = 0; j < pointCount; j++)
            {
                // Trajectory of the vertex j
                this.trajectories[j] = new double[meshCount * 3];

                // Filling the vertex
                for (int f = 0; f < meshCount; f++)
                {
                    TriangleMesh frame = input[f];
                    // Vertex of the mesh f
                    Point3D p = frame.Points[j];

                    this.trajectories[j][f * 3 + 0] = p.X;
                    this.trajectories[j][f * 3 + 1] = p.Y;
                    this.trajectories[j][f * 3 + 2] = p.Z;

                }
            }
        }

        #endregion

        #region edgelength
        /// <summary>
        /// Mean length of the shared edge set in one frame; it runs once per frame through
        /// ThreadedExecution.
        /// </summary>
        private Double getAvgEdgeLength(TriangleMesh frame, params object[] parameters)
        {
            double ret = 0;

            foreach (Line line in this.edges.Keys)
            {
                Point3D a = frame.Points[line.V1];
                Point3D b = frame.Points[line.V2];

                ret += (a - b).Abs();
            }
            return ret / edges.Count;


        }

        /// <summary>
        /// Collects each unique edge of the first frame's triangles, averages its length within
        /// each frame, then returns the mean of those per-frame averages.
        /// </summary>
        private double getAvgEdgeLength(Triangle[] triangles, TriangleMesh[] input)
        {
            #region Your code

            this.edges = new Dictionary<Line, Object>();



            // Return the avg edges of the first mesh of the input
            foreach (Triangle t in triangles)
            {
                Line edge = new Line(t.V1, t.V2, false);
                if (!edges.ContainsKey(edge))
                    edges.Add(edge, null);

                edge = new Line(t.V2, t.V3, false);
                if (!edges.ContainsKey(edge))
                    edges.Add(edge, null);

                edge = new Line(t.V1, t.V3, false);
                if (!edges.ContainsKey(edge))
                    edges.Add(edge, null);


            }
            double ret = 0;



            #region Threads

            // Each call reads this.edges, so the edge set must be complete before this runs.
            ThreadedExecution<TriangleMesh, double> calling = new ThreadedExecution<TriangleMesh, double>(input, new ThreadedExecution<TriangleMesh, double>.ExecBody(getAvgEdgeLength));

            double[] values = calling.Execute();

            foreach (double b in values)
            {
                ret += b;
            }

            #endregion


            // Edges are no loger needed for this point
            this.edges = null;
            // Forces a collection once the edge dictionary is released.
            GC.Collect();

            return ret / input.Length;

            #endregion
        }
        #endregion

    }
}
