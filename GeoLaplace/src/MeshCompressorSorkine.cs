/*
 * Compresses a triangle mesh into one stream, as Edgebreaker connectivity followed by quantized
 * Laplacian (delta) coordinates and pinned vertex positions, and rebuilds the mesh from such a
 * stream with a least-squares solve. Execute encodes the connectivity and replays it through the
 * decompressor to learn how the decoder will number vertices. It renumbers the input to match, so
 * both sides build the same sparse system. It then pins one root vertex per connected component
 * plus AnchorCount anchors, chosen either by a seeded random generator or greedily by largest
 * reconstruction error, and solves for the points the decoder will reproduce. Decode reads the
 * same fields in the same order and rebuilds that system from the decoded triangles. The four
 * event handlers fill the two order lists that Execute pairs into map.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Bluebit.MatrixLibrary;

namespace GeoLaplace
{
    /// <summary>
    /// Holds settings, the intermediate vertex orders and the last result between calls; Execute
    /// and Decode both overwrite the shared fields each time they run.
    /// </summary>
    internal class MeshCompressorSorkine
    {
        /// <summary>
        /// Mesh produced by Execute (decoder-numbered triangles plus solved points) or by Decode.
        /// </summary>
        public TriangleMesh result;
        /// <summary>
        /// Quantized delta coordinates, three ints per vertex (x, y, z) in vertex index order;
        /// Execute arithmetic-codes them as the last block.
        /// </summary>
        private List<int> data;
        /// <summary>
        /// Selects the row weighting: when true each neighbour gets 1/degree and the diagonal -1;
        /// when false each neighbour gets 1 and the diagonal minus the degree.
        /// </summary>
        private bool Kirchhoff;
        /// <summary>
        /// Mesh to compress; Execute replaces it with the renumbered copy, so afterwards its
        /// indices match result.
        /// </summary>
        public TriangleMesh input;
        /// <summary>
        /// Vertex indices in the order the compressor reports them: the first triangle's left,
        /// right and corner, then one per new vertex.
        /// </summary>
        private List<int> encodingOrder;
        /// <summary>
        /// Same sequence as reported by the decompressor replaying the stream, in decoder
        /// numbering; entry k here pairs with entry k of encodingOrder.
        /// </summary>
        private List<int> decodingOrder;
        /// <summary>
        /// map[i] is the decoder's index for input vertex i, or -1 if i was never reported.
        /// </summary>
        public int[] map;
        /// <summary>
        /// Stream shared by the compressor, the replaying decompressor, the BinaryWriter and
        /// ArithCoder; Execute opens it but does not close it.
        /// </summary>
        public FileStream fs;
        /// <summary>
        /// Quantizer step; Execute sets it from the quantizer it builds, Decode from the value read
        /// back.
        /// </summary>
        private double delta;
        private bool randomAnchors;
        private bool encodeGeometry;
        private int anchorCount;
        /// <summary>
        /// Exponent in divisor = mean edge / 2^qD; raising it shrinks the divisor.
        /// </summary>
        double qD;
        private string fileName;

        /// <summary>
        /// Defaults: random anchors, geometry coded, 100 anchors, qD 1e-3, output file "out.dat" in
        /// the working directory.
        /// </summary>
        public MeshCompressorSorkine()
        {
            randomAnchors=true;
            encodeGeometry = true;
            anchorCount = 100;
            qD = 1e-3;
            fileName = "out.dat";
        }

        /// <summary>
        /// True draws extra anchors from a Random seeded with 0 so Decode can regenerate them;
        /// false picks them greedily and stores their indices in the stream.
        /// </summary>
        public bool RandomAnchors
        {
            get { return randomAnchors; }
            set { randomAnchors=value; }
        }
        public bool EncodeGeometry
        {
            get { return encodeGeometry; }
            set { encodeGeometry = value; }
        }
        /// <summary>
        /// Number of anchors added on top of the one root per connected component; Execute writes
        /// it and Decode reads it back.
        /// </summary>
        public int AnchorCount
        {
            get { return anchorCount; }
            set { anchorCount = value; }
        }
        public double QD
        {
            get { return qD; }
            set { qD = value; }
        }

        /// <summary>
        /// Converts coordinate-form entries (value A[k] at row I[k], column J[k]) into compressed
        /// sparse rows: it buckets entries by row, sorts each bucket by column, then copies values
        /// and columns row by row while IA1[r] records where row r starts. Example: A=[5,7,9],
        /// I=[1,0,1], J=[2,1,0], rowCount 2 gives A1=[7,9,5], JA1=[1,0,2], IA1=[0,1,3]. Entries
        /// sharing a row and column are kept as separate entries rather than summed, and every I[k]
        /// must be below rowCount.
        /// </summary>
        public static SparseMatrix matrixFromAIJ(List<double> A, List<int> I, List<int> J, int rowCount)
        {
            List<IndexValuePair>[] rows = new List<IndexValuePair>[rowCount];
            for (int i = 0; i < rowCount; i++)
                rows[i] = new List<IndexValuePair>();
            for (int index = 0; index < A.Count; index++)
                rows[I[index]].Add(new IndexValuePair(J[index], A[index]));
            // Sort relies on IndexValuePair.CompareTo, so only the column index decides the order.
            for (int i = 0; i < rows.Length; i++)
                rows[i].Sort();

            double[] A1 = new double[A.Count];
            int[] IA1 = new int[rows.Length + 1], JA1 = new int[A.Count];

            int _index = 0, idx = 0;

            for (int i = 0; i < rowCount; i++)
            {
                IA1[i] = idx;
                for (int j = 0; j < rows[i].Count; j++)
                {
                    A1[_index] = rows[i][j].value;
                    JA1[_index] = rows[i][j].index;
                    _index++;
                }
                idx += rows[i].Count;
            }
            // The closing pointer equals the entry count; a row with no entries gets two equal
            // consecutive pointers.
            IA1[IA1.Length - 1] = idx;

            return new SparseMatrix(A1, IA1, JA1);
        }

        public string FileName
        {
            get { return fileName; }
            set { fileName=value;}
        }
        /// <summary>
        /// Execute and Decode overwrite it whenever geometry is coded, so setting it beforehand
        /// does not change the quantization.
        /// </summary>
        public double Delta {
            get { return delta; }
            set { delta = value; }
        }

        /// <summary>
        /// Encodes input into fileName and leaves the mesh the decoder would rebuild in result;
        /// input must be set first. Stream layout: connectivity, a bool geometry flag and, when
        /// set, an int anchor count, a double step, a bool random flag, arithmetic-coded anchor
        /// indices (greedy mode only), pin coordinates and delta coordinates. Decode reads these in
        /// the same order.
        /// </summary>
        public void Execute()
        {
            // FileMode.Create truncates any existing file of that name.
            fs = new FileStream(fileName, FileMode.Create);

            Matrix U = new Matrix(1, 1);

            Triangle[] triangles = input.Triangles;
            int pointCount = input.Points.Length;

            encodingOrder = new List<int>();
            // The handlers append to encodingOrder as the compressor meets each vertex, while the
            // connectivity itself goes to fs.
            EdgebreakerCompressor edgebreaker = new EdgebreakerCompressor();
            edgebreaker.firstTriangleEventHandler += new EventHandler(encodeTriangle);
            edgebreaker.newVectorEventHandler += new EventHandler(encodeVertex);
            edgebreaker.OutputStream = fs;
            edgebreaker.Run(triangles, pointCount);
 
            // Rewinding lets the decompressor replay exactly what was just written, reporting
            // vertices in the numbering Decode will produce; later writes continue from the
            // position where it stopped reading.
            fs.Position = 0;
            decodingOrder = new List<int>();
            EdgebreakerDecompressor edgeReplay = new EdgebreakerDecompressor();
            edgeReplay.firstTriangleEventHandler += new EventHandler(decodeTriangle);
            edgeReplay.newVectorEventHandler += new EventHandler(decodeVertex);
            edgeReplay.InputStream = fs;
            // triangles now uses decoder numbering and becomes result.Triangles.
            triangles = edgeReplay.Run();

            // -1 marks vertices never reported; renumber drops them.
            map = new int[pointCount];
            for (int i = 0; i < map.Length; i++)
                map[i] = -1;

            // Pairs the two orders by position. Example: encodingOrder [7,2,5] with decodingOrder
            // [0,1,2] gives map[7]=0, map[2]=1, map[5]=2.
            for (int i = 0; i < encodingOrder.Count; i++)
                map[encodingOrder[i]] = decodingOrder[i];

            // Writes each input index and its decoder index, tab-separated, to map.txt in the
            // working directory.
            StreamWriter sw = new StreamWriter("map.txt");
            for (int i = 0; i < map.Length; i++)
                sw.WriteLine(i + "\t" + map[i]);
            sw.Close();

            // Renumbering before the geometry step makes every vertex index used below the one
            // Decode sees, so both sides find the same components, draw the same random anchors
            // and lay out quant in the same order.
            TriangleMesh renumberedMesh = renumber(input, map);
            input = renumberedMesh;

            // Writes land at fs's current position, right after the connectivity the decompressor
            // consumed.
            BinaryWriter bw = new BinaryWriter(fs);
            bw.Write(encodeGeometry);
            result = new TriangleMesh();
            result.Triangles = triangles;
            if (encodeGeometry)
            {
                bw.Write(anchorCount);

                // picIndices[v] collects each distinct neighbour of v across all triangles;
                // arestas collects edges for the length average.
                List<int>[] picIndices = new List<int>[input.Points.Length];
                List<int>[] lamIndices = new List<int>[input.Points.Length];
                Dictionary<Line, int> arestas = new Dictionary<Line, int>();
                for (int i = 0; i < picIndices.Length; i++)
                {
                    picIndices[i] = new List<int>();
                    lamIndices[i] = new List<int>();
                }
                foreach (Triangle tri in triangles)
                {
                    if (!picIndices[tri.V1].Contains(tri.V2))
                        picIndices[tri.V1].Add(tri.V2);
                    if(!picIndices[tri.V1].Contains(tri.V3))
                        picIndices[tri.V1].Add(tri.V3);

                    if (!picIndices[tri.V2].Contains(tri.V1))
                        picIndices[tri.V2].Add(tri.V1);
                    if (!picIndices[tri.V2].Contains(tri.V3))
                        picIndices[tri.V2].Add(tri.V3);

                    if (!picIndices[tri.V3].Contains(tri.V1))
                        picIndices[tri.V3].Add(tri.V1);
                    if (!picIndices[tri.V3].Contains(tri.V2))
                        picIndices[tri.V3].Add(tri.V2);
                    
                    // Edges are keyed by Line, so whether a reversed edge counts as the same key
                    // depends on Line's equality.
                    Line l = new Line(tri.V1, tri.V2, false);
                    if (!arestas.ContainsKey(l))
                        arestas.Add(l, 0);
                    l = new Line(tri.V2, tri.V3, false);
                    if (!arestas.ContainsKey(l))
                        arestas.Add(l, 0);
                    l = new Line(tri.V3, tri.V1, false);
                    if (!arestas.ContainsKey(l))
                        arestas.Add(l, 0);
                }

                // adicionar uniform quantization
                double avgEdge = 0;
                foreach (Line l in arestas.Keys)
                {
                    Point3D p1 = input.Points[l.V1], p2 = input.Points[l.V2];
                    Point3D dif = p1 - p2;
                    
                    double i = dif.Abs();
                    avgEdge += i;
                }
                // The summed edge length is divided by the vertex count, not the edge count.
                // Example: total length 30 over 10 vertices gives 3, and with qD 1e-3 the divisor
                // is 3 / 2^0.001, about 2.998.
                avgEdge /= input.Points.Length;
                double divisor = avgEdge / Math.Pow(2, qD);
                UniformQuantizer quantizer = new UniformQuantizer(divisor);
                // The quantizer's Delta, not divisor itself, is stored; Decode builds its
                // quantizer from that stored value.
                delta = quantizer.Delta;
                bw.Write(quantizer.Delta);

                // determinar a lista de vértices em ordem de decode (conj. fecho transitivo)
                List<int> order = new List<int>();
                // Finds one root per connected component of the vertex graph, in increasing index
                // order of first discovery.
                bool[] visited = new bool[input.Points.Length];
                int found = 0;
                while (found < input.Points.Length)
                {
                    int idx = 0;
                    // This scan stops at the lowest unvisited index. It is only reached while
                    // found < input.Points.Length, so an unvisited index always exists.
                    for (; visited[idx]; idx++) ;
                    visited[idx] = true;
                    found++;
                    order.Add(idx);
                    // Depth-first flood from idx using pending as a stack; every vertex reached is
                    // marked, but only the root enters order. Example: triangles {0,1,2} and
                    // {3,4,5} give order [0,3].
                    List<int> pending = new List<int>();
                    foreach (int o in picIndices[idx])
                        pending.Add(o);
                    while (pending.Count > 0)
                    {
                        int test = pending[pending.Count - 1];
                        pending.RemoveAt(pending.Count - 1);
                        if (!visited[test])
                        {
                            visited[test] = true;
                            found++;
                            foreach (int o in picIndices[test])
                                pending.Add(o);
                        }
                    }
                }

                data = new List<int>();
                // With N vertices, rows 0..N-1 are the Laplacian rows, rows N..N+oSize-1 pin the
                // component roots and the last anchorCount rows pin the anchors.
                Matrix b1 = new Matrix(input.Points.Length + anchorCount + order.Count, 1);
                Matrix b2 = new Matrix(input.Points.Length + anchorCount + order.Count, 1);
                Matrix b3 = new Matrix(input.Points.Length + anchorCount + order.Count, 1);
                List<double> A = new List<double>();
                List<int> I = new List<int>();
                List<int> J = new List<int>();
                Point3D[] lambdas = new Point3D[input.Points.Length];

                // Each row holds the weighted neighbour sum minus the weighted own position. With
                // Kirchhoff false, neighbours at x = 1, 2, 3 and own x = 1, the row is 1, 1, 1 and
                // -3, and the x delta is 6 - 3 = 3.
                for (int i = 0; i < input.Points.Length; i++)
                {
                    // gerar matrix+vectors
                    if (picIndices[i].Count == 0)
                        Console.WriteLine("Sole vertex {0}, please remove!", i);
                    double avgX = 0;
                    double avgY = 0;
                    double avgZ = 0;
                    // Row weights sum to zero in both branches (degree × 1/degree − 1, or degree ×
                    // 1 − degree), so shifting a whole component leaves its rows unchanged; the
                    // pin rows below remove that freedom. For a vertex with no neighbours avg is
                    // infinite and the row holds only its diagonal entry.
                    double avg = 1.0 / picIndices[i].Count;
                    List<IndexValuePair> avgPair = new List<IndexValuePair>();
                    foreach (int idx in picIndices[i])
                    {
                        if (Kirchhoff)
                            A.Add(avg);
                        else
                            A.Add(1);
                        I.Add(i);
                        J.Add(idx);
                        Point3D p = input.Points[idx];
                        if (Kirchhoff)
                        {
                            avgX += p.X * avg;
                            avgY += p.Y * avg;
                            avgZ += p.Z * avg;
                        }
                        else
                        {
                            avgX += p.X;
                            avgY += p.Y;
                            avgZ += p.Z;
                        }
                    }
                    Point3D original = input.Points[i];
                    if (Kirchhoff)
                    {
                        avgX -= original.X;
                        avgY -= original.Y;
                        avgZ -= original.Z;
                        A.Add(-1);
                    }
                    else
                    {
                        int c = picIndices[i].Count;
                        avgX -= original.X * c;
                        avgY -= original.Y * c;
                        avgZ -= original.Z * c;
                        A.Add(-c);
                    }
                    I.Add(i);
                    J.Add(i);

                    // quantize and restore values
                    int q;
                    // b gets the restored value rather than the exact delta, so this solve uses
                    // the same right-hand side Decode rebuilds from the stream.
                    q = quantizer.Quantize(avgX);
                    data.Add(q);
                    b1[i, 0] = quantizer.Restore(q);
                    q = quantizer.Quantize(avgY);
                    data.Add(q);
                    b2[i, 0] = quantizer.Restore(q);
                    q = quantizer.Quantize(avgZ);
                    data.Add(q);
                    b3[i, 0] = quantizer.Restore(q);
                    lambdas[i] = new Point3D(b1[i, 0], b2[i, 0], b3[i, 0]);
                }

                int oSize = order.Count;
                // Each pin row and its target are scaled by 10, so in the least-squares fit a pin
                // outweighs a single delta row.
                double restorePenalty = 10.0;
                List<int> aConstraints = new List<int>();
                List<int> xd = new List<int>();
                // Seed 0 plus the same sequence of draws lets Decode regenerate identical anchor
                // indices.
                Random rand = new Random(0);
                for (int i = 0; i < oSize; i++)
                {
                    // Each root gets a pin row with its quantized position; xd therefore holds the
                    // root triples first, in order, then the anchor triples.
                    int idx = order[i]; // adicionar restore penalties
                    aConstraints.Add(idx);
                    A.Add(restorePenalty);
                    I.Add(input.Points.Length + i);
                    J.Add(idx);

                    Point3D q = input.Points[idx];
                    int quantX = quantizer.Quantize(q.X);
                    int quantY = quantizer.Quantize(q.Y);
                    int quantZ = quantizer.Quantize(q.Z);
                    xd.Add(quantX);
                    xd.Add(quantY);
                    xd.Add(quantZ);
                    b1[input.Points.Length + i, 0] = quantizer.Restore(quantX) * restorePenalty;
                    b2[input.Points.Length + i, 0] = quantizer.Restore(quantY) * restorePenalty;
                    b3[input.Points.Length + i, 0] = quantizer.Restore(quantZ) * restorePenalty;
                }
                if (randomAnchors)
                {
                    // Draws may repeat a vertex or hit a root; that only adds another pin row for
                    // it.
                    for (int j = oSize; j < anchorCount + oSize; j++)
                    {
                        // generate constraint point ID
                        int nextIDX = 0;
                        
                        nextIDX = rand.Next(input.Points.Length);
                        // add restore penalties
                        aConstraints.Add(nextIDX);
                        A.Add(restorePenalty);
                        I.Add(input.Points.Length + j);
                        J.Add(nextIDX);

                        Point3D q = input.Points[nextIDX];
                        int quantX = quantizer.Quantize(q.X);
                        int quantY = quantizer.Quantize(q.Y);
                        int quantZ = quantizer.Quantize(q.Z);
                        xd.Add(quantX);
                        xd.Add(quantY);
                        xd.Add(quantZ);
                        b1[input.Points.Length + j, 0] = quantizer.Restore(quantX) * restorePenalty;
                        b2[input.Points.Length + j, 0] = quantizer.Restore(quantY) * restorePenalty;
                        b3[input.Points.Length + j, 0] = quantizer.Restore(quantZ) * restorePenalty;
                    }
                }

                // The combined matrix has one row per entry of b1; LT is its transpose, built by
                // swapping the row and column lists and limited to N rows since every column index
                // is a vertex.
                SparseMatrix cotanL = matrixFromAIJ(A, I, J, input.Points.Length + anchorCount + order.Count);
                SparseMatrix LT = matrixFromAIJ(A, J, I, input.Points.Length);
                // The transposed CSR arrays do not carry a width, so Cols is set to cotanL's row
                // count, as LT * cotanL and LT * b1 require.
                LT.Cols = cotanL.Rows;
                SparseMatrix system=null;
                List<int> pickedAnchors = new List<int>();

                // Greedy mode: the anchor rows start empty; each round solves with the pins chosen
                // so far, picks the vertex with the largest squared error and fills the next
                // reserved row, rebuilding and refactoring the full system every round.
                if (!randomAnchors)
                {
                    // first round of selection
                    for (int i = oSize; i < oSize + anchorCount; i++)
                    {
                        // solve current system
                        system = LT * cotanL;
                        Matrix c1 = LT * b1;
                        Matrix c2 = LT * b2;
                        Matrix c3 = LT * b3;

                        SparseSolver solver = new SparseSolver(system);
                        Matrix a1 = solver.Solve(c1);
                        Matrix a2 = solver.Solve(c2);
                        Matrix a3 = solver.Solve(c3);
                        solver.Dispose();

                        // pick next constraint
                        double maxNorm = 0.0;
                        int maxID = 0;
                        for (int j = 0; j < input.Points.Length; j++)
                        {
                            Point3D original = input.Points[j];
                            Point3D approx = new Point3D(a1[j, 0], a2[j, 0], a3[j, 0]);
                            Point3D dif = original - approx;
                            double norm2 = dif.DotProduct(dif);
                            // Only strictly positive errors on vertices not yet in aConstraints
                            // (the roots and earlier picks) qualify; if none does, maxID stays 0.
                            if (norm2 > maxNorm)
                                if (!aConstraints.Contains(j))
                                {
                                    maxID = j;
                                    maxNorm = norm2;
                                }
                        }
                        // add constraint to list
                        aConstraints.Add(maxID);

                        // add quantized values
                        Point3D q = input.Points[maxID];
                        int quantX = quantizer.Quantize(q.X);
                        int quantY = quantizer.Quantize(q.Y);
                        int quantZ = quantizer.Quantize(q.Z);
                        xd.Add(quantX);
                        xd.Add(quantY);
                        xd.Add(quantZ);
                        b1[input.Points.Length + i, 0] = quantizer.Restore(quantX) * restorePenalty;
                        b2[input.Points.Length + i, 0] = quantizer.Restore(quantY) * restorePenalty;
                        b3[input.Points.Length + i, 0] = quantizer.Restore(quantZ) * restorePenalty;

                        // Fills the reserved row in cotanL and the matching column in LT, so the
                        // next solve includes this pin.
                        cotanL[input.Points.Length + i, maxID] = restorePenalty;
                        LT[maxID, input.Points.Length + i] = restorePenalty;
                        // record chosen anchor
                        pickedAnchors.Add(maxID);
                    }
                }
                // finish solving system
                system = LT * cotanL;
                Matrix c11 = LT * b1;
                Matrix c22 = LT * b2;
                Matrix c33 = LT * b3;
                SparseSolver fsolver = new SparseSolver(system);
                Matrix aa1 = fsolver.Solve(c11);
                Matrix aa2 = fsolver.Solve(c22);
                Matrix aa3 = fsolver.Solve(c33);
                fsolver.Dispose();

                // Written after the step and before the arithmetic-coded blocks, where Decode
                // reads it.
                bw.Write(randomAnchors);
                if (!randomAnchors)
                    ArithCoder.encode(pickedAnchors.ToArray(), fs);
                // xd carries the pin coordinates and data the delta coordinates.
                ArithCoder.encode(xd.ToArray(), fs);
                ArithCoder.encode(data.ToArray(), fs);
                result.Points = new Point3D[input.Points.Length];
                for (int i = 0; i < input.Points.Length; i++)
                {
                    Point3D p = new Point3D(aa1[i, 0], aa2[i, 0], aa3[i, 0]);
                    result.Points[i] = p;
                }
            }
        }

        /// <summary>
        /// Moves each vertex from index i to map[i] and rewrites triangle corners the same way.
        /// Every entry of map must be a distinct index, or -1 for a vertex in no triangle, which is
        /// dropped as the decoder drops it.
        /// </summary>
        public TriangleMesh renumber(TriangleMesh input, int[] map)
        {
            TriangleMesh output = new TriangleMesh();
            Triangle[] triangles = new Triangle[input.Triangles.Length];
            for (int i = 0; i < triangles.Length; i++)
            {
                Triangle t = new Triangle();
                // Corners are remapped directly, so a corner whose map entry is -1 would become
                // -1.
                t.V1 = map[input.Triangles[i].V1];
                t.V2 = map[input.Triangles[i].V2];
                t.V3 = map[input.Triangles[i].V3];
                triangles[i] = t;
            }
            // Length is the largest target index plus one. Example: map [2,-1,0,1] gives 3 points,
            // with input vertex 1 dropped; Max throws if map is empty.
            Point3D[] points = new Point3D[map.Max() + 1];
            for (int i = 0; i < input.Points.Length; i++)
                if (map[i] != -1)
                    points[map[i]] = input.Points[i];
            output.Triangles = triangles;
            output.Points = points;
            return output;
        }

        /// <summary>
        /// Called by the decompressor for each newly decoded vertex.
        /// </summary>
        private void decodeVertex(Object sender, EventArgs e)
        {
            TopologyEventData eventData = (e as TopologyEventData);
            int cv = eventData.CornerVertexIndex;
            decodingOrder.Add(cv);
        }

        /// <summary>
        /// For the first triangle, appends left, right and corner in the same order encodeTriangle
        /// uses, so positions in the two lists correspond.
        /// </summary>
        private void decodeTriangle(Object sender, EventArgs e)
        {
            int lv, rv, cv;
            TopologyEventData eventData = (e as TopologyEventData);
            lv = eventData.LeftCornerVertexIndex;
            rv = eventData.RightCornerVertexIndex;
            cv = eventData.CornerVertexIndex;
            decodingOrder.Add(lv);
            decodingOrder.Add(rv);
            decodingOrder.Add(cv);
        }

        /// <summary>
        /// Compressor counterpart of decodeVertex, filling encodingOrder.
        /// </summary>
        private void encodeVertex(Object sender, EventArgs e)
        {
            TopologyEventData eventData = (e as TopologyEventData);
            int cv = eventData.CornerVertexIndex;
            encodingOrder.Add(cv);
        }
        /// <summary>
        /// Appends the first triangle's corners in the order decodeTriangle mirrors.
        /// </summary>
        private void encodeTriangle(Object sender, EventArgs e)
        {
            int lv, rv, cv;
            TopologyEventData eventData = (e as TopologyEventData);
            lv = eventData.LeftCornerVertexIndex;
            rv = eventData.RightCornerVertexIndex;
            cv = eventData.CornerVertexIndex;
            encodingOrder.Add(lv);
            encodingOrder.Add(rv);
            encodingOrder.Add(cv);
        }

        /// <summary>
        /// Reads a stream written by Execute, positioned at its start, and returns the rebuilt
        /// mesh; it also sets encodeGeometry, anchorCount, delta and randomAnchors from the stream.
        /// Without geometry the result carries triangles but Points is not assigned.
        /// </summary>
        public TriangleMesh Decode(Stream stream)
        {
            EdgebreakerDecompressor edgeReplay = new EdgebreakerDecompressor();
            edgeReplay.InputStream = stream;
            Triangle[] triangles = edgeReplay.Run();

            // Vertex count is the largest corner index plus one: triangles (0,1,2) and (2,1,3)
            // give 4, and no triangles gives 0.
            int pointCount = -1;
            for (int i = 0; i < triangles.Length; i++)
            {
                Triangle t = triangles[i];
                if (t.V1 > pointCount)
                    pointCount = t.V1;
                if (t.V2 > pointCount)
                    pointCount = t.V2;
                if (t.V3 > pointCount)
                    pointCount = t.V3;
            }
            pointCount++;
            Matrix U = new Matrix(1, 1);

            // The reader continues where the decompressor stopped, which is where Execute wrote
            // the geometry flag.
            BinaryReader br = new BinaryReader(stream);
            encodeGeometry = br.ReadBoolean();
            result = new TriangleMesh();
            result.Triangles = triangles;
            if (encodeGeometry)
            {
                anchorCount = br.ReadInt32();
                // Adjacency is rebuilt exactly as in Execute; edge lengths are not needed because
                // the step comes from the stream.
                List<int>[] picIndices = new List<int>[pointCount];
                for (int i = 0; i < picIndices.Length; i++)
                {
                    picIndices[i] = new List<int>();
                }
                foreach (Triangle tri in triangles)
                {
                    if (!picIndices[tri.V1].Contains(tri.V2))
                        picIndices[tri.V1].Add(tri.V2);
                    if (!picIndices[tri.V1].Contains(tri.V3))
                        picIndices[tri.V1].Add(tri.V3);

                    if (!picIndices[tri.V2].Contains(tri.V1))
                        picIndices[tri.V2].Add(tri.V1);
                    if (!picIndices[tri.V2].Contains(tri.V3))
                        picIndices[tri.V2].Add(tri.V3);

                    if (!picIndices[tri.V3].Contains(tri.V1))
                        picIndices[tri.V3].Add(tri.V1);
                    if (!picIndices[tri.V3].Contains(tri.V2))
                        picIndices[tri.V3].Add(tri.V2);
                }

                double divisor = br.ReadDouble();
                UniformQuantizer quantizer = new UniformQuantizer(divisor);
                delta = divisor;
                // The anchor mode comes from the stream and replaces whatever the property held.
                randomAnchors = br.ReadBoolean();
                int[] decodingMap=null;
                if (!randomAnchors)
                {
                    decodingMap = ArithCoder.decode(stream);
                }
                int[] xd = ArithCoder.decode(stream);
                int[] quant = ArithCoder.decode(stream);

                // determinar a lista de vértices em ordem de decode (igual ao sistema linear)
                List<int> order = new List<int>();
                bool[] visited = new bool[pointCount];
                int found = 0;
                // Same traversal as Execute over the same connectivity, giving the same roots in
                // the same order, which matches the first oSize triples of xd.
                while (found < pointCount)
                {
                    int idx = 0;
                    for (; visited[idx]; idx++) ;
                    visited[idx] = true;
                    found++;
                    order.Add(idx);
                    List<int> pending = new List<int>();
                    foreach (int o in picIndices[idx])
                        pending.Add(o);
                    while (pending.Count > 0)
                    {
                        int test = pending[pending.Count - 1];
                        pending.RemoveAt(pending.Count - 1);
                        if (!visited[test])
                        {
                            visited[test] = true;
                            found++;
                            foreach (int o in picIndices[test])
                                pending.Add(o);
                        }
                    }
                }

                data = new List<int>();
                Matrix b1 = new Matrix(pointCount + anchorCount + order.Count, 1);
                Matrix b2 = new Matrix(pointCount + anchorCount + order.Count, 1);
                Matrix b3 = new Matrix(pointCount + anchorCount + order.Count, 1);
                List<double> A = new List<double>();
                List<int> I = new List<int>();
                List<int> J = new List<int>();

                // construir o sistema linear
                for (int i = 0; i < pointCount; i++)
                {
                    // gerar matrix+vectors
                    if (picIndices[i].Count == 0)
                        Console.WriteLine("Sole vertex {0}, please remove!", i);
                    // Same row construction as Execute; only the right-hand sides differ in
                    // source, coming from quant.
                    double avg = 1.0 / picIndices[i].Count;
                    List<IndexValuePair> avgPair = new List<IndexValuePair>();
                    foreach (int idx in picIndices[i])
                    {
                        if (Kirchhoff)
                            A.Add(avg);
                        else
                            A.Add(1);
                        I.Add(i);
                        J.Add(idx);
                    }
                    if (Kirchhoff)
                    {
                        A.Add(-1);
                    }
                    else
                    {
                        int c = picIndices[i].Count;
                        A.Add(-c);
                    }

                    I.Add(i);
                    J.Add(i);

                    // quantize and restore values
                    b1[i, 0] = quantizer.Restore(quant[3 * i]);
                    b2[i, 0] = quantizer.Restore(quant[3 * i + 1]);
                    b3[i, 0] = quantizer.Restore(quant[3 * i + 2]);
                }
                int oSize = order.Count;
                int quantIDX = 0;

                // restore penalties
                int restorePenalty = 10;
                // Same seed and call sequence as Execute, so rand.Next(pointCount) yields the same
                // indices when pointCount equals the encoder's vertex count.
                Random rand = new Random(0);
                for (int i = 0; i < oSize; i++)
                {
                    int idx = order[i]; // adicionar restore penalties
                    A.Add(restorePenalty); // xd[i] <-> ordem
                    I.Add(pointCount + i);
                    J.Add(idx);
                    // quantIDX walks xd one triple per pin row: roots first, then anchors in the
                    // order they were chosen.
                    b1[pointCount + i, 0] = quantizer.Restore(xd[quantIDX++]) * restorePenalty;
                    b2[pointCount + i, 0] = quantizer.Restore(xd[quantIDX++]) * restorePenalty;
                    b3[pointCount + i, 0] = quantizer.Restore(xd[quantIDX++]) * restorePenalty;
                }
                if (randomAnchors)
                {
                    for (int j = oSize; j < anchorCount + oSize; j++)
                    {
                        // generate constraint point ID
                        int nextIDX = 0;
                        nextIDX = rand.Next(pointCount);
                        // add restore penalties
                        A.Add(restorePenalty);
                        I.Add(pointCount + j);
                        J.Add(nextIDX);

                        b1[pointCount + j, 0] = quantizer.Restore(xd[quantIDX++]) * restorePenalty;
                        b2[pointCount + j, 0] = quantizer.Restore(xd[quantIDX++]) * restorePenalty;
                        b3[pointCount + j, 0] = quantizer.Restore(xd[quantIDX++]) * restorePenalty;
                    }
                }
                else
                {
                    for (int j = oSize; j < anchorCount + oSize; j++)
                    {
                        // generate constraint point ID
                        int nextIDX = 0;
                        // The k-th stored anchor index fills pin row pointCount + oSize + k,
                        // matching the row Execute filled.
                        nextIDX = decodingMap[j-oSize];

                        // add restore penalties
                        A.Add(restorePenalty);
                        I.Add(pointCount + j);
                        J.Add(nextIDX);

                        b1[pointCount + j, 0] = quantizer.Restore(xd[quantIDX++]) * restorePenalty;
                        b2[pointCount + j, 0] = quantizer.Restore(xd[quantIDX++]) * restorePenalty;
                        b3[pointCount + j, 0] = quantizer.Restore(xd[quantIDX++]) * restorePenalty;
                    }
                }

                // multiplicação das matrizes
                SparseMatrix cotanL = matrixFromAIJ(A, I, J, pointCount + anchorCount + order.Count);
                SparseMatrix LT = matrixFromAIJ(A, J, I, pointCount);
                // As in Execute, the transpose needs its width set to the full row count before
                // the products.
                LT.Cols = cotanL.Rows;
                SparseMatrix system = null;

                // One solve of the normal equations; its results are the decoded positions.
                system = LT * cotanL;
                Matrix c1 = LT * b1;
                Matrix c2 = LT * b2;
                Matrix c3 = LT * b3;

                SparseSolver solver = new SparseSolver(system);
                Matrix a1 = solver.Solve(c1);
                Matrix a2 = solver.Solve(c2);
                Matrix a3 = solver.Solve(c3);
                solver.Dispose();
                result.Points = new Point3D[pointCount];
                for (int i = 0; i < pointCount; i++)
                {
                    Point3D p = new Point3D(a1[i, 0], a2[i, 0], a3[i, 0]);
                    result.Points[i] = p;
                }
            }
            return result;
        }

        /// <summary>
        /// Column index paired with a value, letting matrixFromAIJ sort each row's entries by
        /// column.
        /// </summary>
        public struct IndexValuePair : IComparable
        {
            public int index;
            public double value;
            public IndexValuePair(int i, double v)
            {
                index = i;
                value = v;
            }
            /// <summary>
            /// Ordering uses only the column index and ignores the value.
            /// </summary>
            public int CompareTo(object obj)
            {
                return index.CompareTo(((IndexValuePair)obj).index);
            }
        }
    }
}
