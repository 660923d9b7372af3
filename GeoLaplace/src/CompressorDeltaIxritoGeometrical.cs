/*
 * Compresses an animated triangle mesh, whose frames share one connectivity, into a stream, and
 * decodes such a stream back into meshes. Each vertex trajectory is projected onto a PCA basis.
 * The per-vertex coefficients are turned into Laplacian delta coordinates and quantized. The
 * decoder recovers the coefficients by a least-squares solve, pinned by one quantized vertex per
 * connected component plus a set of anchor vertices. Optionally the quantized deltas are predicted
 * along an Edgebreaker traversal from the average mesh's delta coordinates, so only residuals are
 * coded. Execute and Decode share instance state and must build the same Laplacian, component
 * order and anchor set, so both repeat the same steps in the same order.
 */
using System;
using System.Collections.Generic;
using Bluebit.MatrixLibrary;
using System.IO;


namespace GeoLaplace
{
    /// <summary>
    /// Compressor that uses PCA and apLGVe.
    /// </summary>
    public class CompressorDeltaIxritoGeometrical
    {
        /// <summary>
        /// Selects how Laplacian row weights are formed. Only Tutte versus not-Tutte is written to
        /// the stream, so a decoder must be given the same non-Tutte type through the Laplacian
        /// property that the encoder used.
        /// </summary>
        public enum LaplacianType { Kirchhoff, Tutte, MVC, Cotan, CotanA };

        /// <summary>
        /// Meshes reconstructed by the last Execute or Decode, one per frame, all sharing the same
        /// triangle array.
        /// </summary>
        public TriangleMesh[] result;
        /// <summary>
        /// Bits per frame per vertex of the last Execute: 8 times the bytes it appended, divided by
        /// vertexCount × frameCount.
        /// </summary>
        public double bpfv;

        /// <summary>
        /// Per-vertex working array whose meaning changes as Execute and Decode proceed. It holds
        /// first the concatenated x, y, z of every frame, then PCA coefficients, then least-squares
        /// reconstructed coefficients, and finally decoded positions again.
        /// </summary>
        double[][] trajectories;
        /// <summary>
        /// Frames given to Execute; frame 0 supplies the triangles and the vertex count used for
        /// every frame.
        /// </summary>
        TriangleMesh[] input;

        /// <summary>
        /// MVC by default; Decode switches this to Tutte when the stream flag says so, but never
        /// away from Tutte.
        /// </summary>
        LaplacianType laplacianType = LaplacianType.MVC;

        public LaplacianType Laplacian
        {
            get { return laplacianType; }
            set { laplacianType = value; }
        }
        /// <summary>
        /// When true, anchors come from a Random seeded with 0, so the decoder can regenerate them
        /// and only a flag is stored. When false, they are chosen greedily and their indices are
        /// written.
        /// </summary>
        bool randomAnchors = true;

        public bool RandomAnchors
        {
            get { return randomAnchors; }
            set { randomAnchors = value; }
        }

        /// <summary>
        /// Defaults. Execute overwrites baseSize, basisQ and quantizationBits from its parameters
        /// array. anchorCount and spreadSize change only through their properties, and Decode also
        /// reads anchorCount from the stream.
        /// </summary>
        int baseSize = 50;
        double basisQ = 20;
        double quantizationBits = 5;
        int anchorCount = 100;
        int spreadSize = 10;

        /// <summary>
        /// When true, quantized deltas are replaced by residuals of a prediction made along an
        /// Edgebreaker traversal; the flag is written to the stream and Decode reads it back.
        /// </summary>
        bool encodeDuringTraversal = false;

        public bool EncodeDuringTraversal
        {
            get { return encodeDuringTraversal; }
            set { encodeDuringTraversal = value; }
        }

        /// <summary>
        /// The size of the base (the maximum PCA basis vector count)
        /// </summary>
        public int BaseSize
        {
            get { return baseSize; }
            set { baseSize = value; }
        }
        /// <summary>
        /// quantization precission for PCA basis vectors (power of 2)
        /// </summary>
        public double BasisQ
        {
            get { return basisQ; }
            set { basisQ = value; }
        }
        /// <summary>
        /// number of bits for vertex position quantization
        /// </summary>
        public double QuantizationBits
        {
            get { return quantizationBits; }
            set { quantizationBits = value; }
        }
        /// <summary>
        /// number of anchor vertices
        /// </summary>
        public int AnchorCount
        {
            get { return anchorCount; }
            set { anchorCount = value; }
        }
        /// <summary>
        /// Maximum number of already decoded vertices used to predict a new vertex during
        /// traversal. getDecodedNeighbours always returns the three seed vertices, so values below
        /// 3 act as 3.
        /// </summary>
        public int SpreadSize
        {
            get { return spreadSize; }
            set { spreadSize = value; }
        }

        /// <summary>
        /// average mesh
        /// </summary>
        public TriangleMesh avgMesh;

        /// <summary>
        /// Average mesh x, y, z positions multiplied by sp0: delta coordinates in the first
        /// vertexCount entries, zeros in the component and anchor rows. Traversal prediction fits
        /// its weights on these.
        /// </summary>
        Vector avgmdX, avgmdY, avgmdZ;

        /// <summary>
        /// compresses a sequence of TriangleMesh to a stream using LGVe-PCA
        /// </summary>
        /// <param name="inp">input dynamic mesh</param>
        /// <param name="parameters">options</param>
        /// <param name="outStream">destination stream</param>
        public void Execute(TriangleMesh[] inp, double[] parameters, Stream outStream)
        {
            // Start position, so that bpfv counts only the bytes this call appends.
            int position = (int)outStream.Position;
            input = inp;
            // parameters must hold at least three values: the basis vector count, the basis
            // quantization exponent and the vertex quantization bits.
            this.baseSize = (int)parameters[0];
            this.basisQ = parameters[1];
            this.quantizationBits = parameters[2];

            try
            {
                BinaryWriter writer = new BinaryWriter(outStream);
                this.trajectories = null;
                Triangle[] triangles;
                // Connectivity and vertex count come from frame 0. Every frame needs at least as
                // many points, since initTrajectories reads each frame with the same vertex
                // indices.
                triangles = input[0].Triangles;
                int frameCount = input.Length;
                int vertexCount = input[0].Points.Length;
                TriangleMesh frame = input[0];

                initTrajectories(input, frameCount, vertexCount);
                // The basis and the average edge length are computed on the first call only. Later
                // calls restore the backed-up basis and keep the first call's avgEdgeLength, so
                // repeated calls reuse what the first input produced.
                if (pca == null)
                {
                    Console.WriteLine("PCA");
                    pca = new PCA();
                    pca.Data = trajectories;
                    pca.ComputeBasis();
                    pca.BackupBasis();
                    this.avgEdgeLength = getAvgEdgeLength(triangles, input);
                }
                else
                {
                    pca.RestoreBasis();
                }

                // The quantizer step is the average edge length divided by 2^quantizationBits. For
                // example, an average edge of 0.8 with 5 bits gives eps = 0.8 / 32 = 0.025.
                double qPoints = Math.Pow(2, quantizationBits);
                double eps = 0;

                eps = avgEdgeLength / qPoints;

                // Execute and Decode both build the quantizer from the same eps, so an integer
                // restores to the same value on both sides.
                this.quantizer = new UniformQuantizer(eps);

                // Header, read back by Decode in the same order: eps, anchorCount, frameCount,
                // Tutte flag.
                writer.Write(eps);
                writer.Write(anchorCount);
                writer.Write(frameCount);
                writer.Write(this.Laplacian == LaplacianType.Tutte);

                // Replaces each vertex's position trajectory with its PCA coefficients, computed
                // per vertex in parallel through GetCoefs.
                ThreadedExecution<double[], double[]> exec = new ThreadedExecution<double[], double[]>(trajectories, GetCoefs);
                double[][] coefs = exec.Execute();
                trajectories = coefs;

                // The basis quantization step is 2^-basisQ; with the default of 20 that is about
                // 9.5e-7.
                double qOrig = Math.Pow(2, basisQ);

                // The basis follows the header; Decode's PCA(stream) constructor reads it from
                // this position.
                pca.EncodeBasisCobra(outStream, this.baseSize, 1 / qOrig, trajectories);

                // This first adjacency, built from the triangle list, is used only to find
                // connected components. It is replaced by the corner table's neighbour lists
                // before the Laplacian is built.
                this.neighbourhoods = new List<int>[vertexCount];
                this.eWeights = new Dictionary<Line, double>();

                for (int i = 0; i < this.neighbourhoods.Length; i++)
                {
                    this.neighbourhoods[i] = new List<int>();
                }

                foreach (Triangle tri in triangles)
                {
                    // The Contains checks add each neighbour once per vertex, even when an edge is
                    // shared by two triangles.
                    if (!this.neighbourhoods[tri.V1].Contains(tri.V2))
                    {
                        this.neighbourhoods[tri.V1].Add(tri.V2);
                    }
                    if (!this.neighbourhoods[tri.V1].Contains(tri.V3))
                    {
                        this.neighbourhoods[tri.V1].Add(tri.V3);
                    }
                    if (!this.neighbourhoods[tri.V2].Contains(tri.V1))
                    {
                        this.neighbourhoods[tri.V2].Add(tri.V1);
                    }
                    if (!this.neighbourhoods[tri.V2].Contains(tri.V3))
                    {
                        this.neighbourhoods[tri.V2].Add(tri.V3);
                    }
                    if (!this.neighbourhoods[tri.V3].Contains(tri.V1))
                    {
                        this.neighbourhoods[tri.V3].Add(tri.V1);
                    }
                    if (!this.neighbourhoods[tri.V3].Contains(tri.V2))
                    {
                        this.neighbourhoods[tri.V3].Add(tri.V2);
                    }

                    // Edge lengths are measured on avgMesh through avel and keyed by Line, so each
                    // edge is stored once. The MVC and cotangent weights read them; Tutte and
                    // Kirchhoff rows never do.
                    if (this.laplacianType != CompressorDeltaIxritoGeometrical.LaplacianType.Tutte)
                    {
                        Line l;
                        l = new Line(tri.V1, tri.V2, false);
                        if (!this.eWeights.ContainsKey(l))
                        {
                            this.eWeights.Add(l, avel(tri.V1, tri.V2, input));
                        }
                        l = new Line(tri.V1, tri.V3, false);
                        if (!this.eWeights.ContainsKey(l))
                        {
                            this.eWeights.Add(l, avel(tri.V1, tri.V3, input));
                        }
                        l = new Line(tri.V3, tri.V2, false);
                        if (!this.eWeights.ContainsKey(l))
                        {
                            this.eWeights.Add(l, avel(tri.V3, tri.V2, input));
                        }
                    }
                }

                // find surface connected components
                List<int> allVertices = new List<int>();
                // Iterative depth-first search over the adjacency. The lowest unvisited vertex of
                // each component goes to allVertices, and e counts marked vertices, so the outer
                // loop ends once all are marked. An isolated vertex forms a component of its own.
                // Decode repeats this search exactly, so both sides list the same representatives
                // in the same order.
                bool[] vTested = new bool[vertexCount];
                int e = 0;
                while (e < vertexCount)
                {
                    int v;
                    // Finds the lowest unmarked index; one exists because e < vertexCount.
                    for (v = 0; vTested[v]; v++) ;
                    vTested[v] = true;
                    e++;
                    allVertices.Add(v);
                    List<int> vertsToTest = new List<int>();
                    foreach (int x in this.neighbourhoods[v])
                    {
                        vertsToTest.Add(x);
                    }
                    // A vertex may be pushed several times; the vTested check lets only its first
                    // pop mark it and push its neighbours.
                    while (vertsToTest.Count > 0)
                    {
                        /*
                         * take the last element and remove it
                         * note: for better performance it is used as a stack
                         */
                        int last = vertsToTest[vertsToTest.Count - 1];
                        vertsToTest.RemoveAt(vertsToTest.Count - 1);

                        //if not tested then it test its neighbours
                        if (!vTested[last])
                        {
                            vTested[last] = true;
                            e++;

                            foreach (int x in this.neighbourhoods[last])
                            {
                                vertsToTest.Add(x);
                            }
                        }
                    }

                }
                // One column vector per basis component, laid out as vertexCount Laplacian rows,
                // then one row per component, then anchorCount anchor rows. The sparse matrix sp0
                // uses the same row layout.
                Vector[] decodedVectors = new Vector[baseSize];
                for (int i = 0; i < baseSize; i++)
                {
                    decodedVectors[i] = new Vector(vertexCount + allVertices.Count + this.anchorCount);
                }

                // Quantized deltas per vertex and their restored values, indexed
                // [vertex][component]; the traversal handlers read these for already decoded
                // neighbours.
                this.vertexData = new int[vertexCount][];
                this.vertexDataF = new double[vertexCount][];

                // Quantized deltas per component, appended in vertex order; they are written when
                // traversal prediction is off.
                this.residuals = new List<int>[this.baseSize];
                for (int i = 0; i < this.baseSize; i++)
                {
                    this.residuals[i] = new List<int>();
                }

                List<double> matrixValues = new List<double>();
                List<int> matrixI = new List<int>();
                List<int> matrixJ = new List<int>();

                // Marks components in which any quantized value is non-zero; components with only
                // zeros are not solved.
                bool[] isAnchorComponentDecoded = new bool[this.baseSize];

                // Neighbour lists from the corner table replace the earlier ones. The weight
                // functions treat consecutive entries as adjacent around the vertex and wrap from
                // the last entry to the first.
                CornerTable cornerTable = new CornerTable(input[0]);
                for (int i = 0; i < vertexCount; i++)
                {
                    this.neighbourhoods[i] = cornerTable.VertexNeighbours(i);
                }

                int rsize = baseSize; //residual vectors size

                // Builds Laplacian row index as (value, row, column) triplets and at the same time
                // applies the row to the PCA coefficients, so decodedVectors[i][index] becomes the
                // delta coordinate of component i at this vertex. Every type gives rows that sum
                // to zero: for example, Tutte with 4 neighbours puts 0.25 on each and -1 on the
                // diagonal.
                for (int index = 0; index < vertexCount; index++)
                {
                    double weightsum = 0;
                    // For MVC and Cotan the weights are divided by their sum, so the off-diagonal
                    // entries add up to 1.
                    if (this.laplacianType == LaplacianType.MVC)
                    {
                        for (int k = 0; k < this.neighbourhoods[index].Count; k++)
                            weightsum += MVCWeight(index, k, this.neighbourhoods[index], this.eWeights);
                    }
                    if (this.laplacianType == LaplacianType.Cotan)
                    {
                        for (int k = 0; k < this.neighbourhoods[index].Count; k++)
                            weightsum += this.CotanWeight(index, k, this.neighbourhoods[index], this.eWeights);
                    }
                    double area = 0;
                    // CotanA divides each cotangent weight by the summed one-third triangle areas
                    // around the vertex; weightsum then holds the diagonal magnitude.
                    if (this.laplacianType == LaplacianType.CotanA)
                    {
                        for (int k = 0; k < this.neighbourhoods[index].Count; k++)
                        {
                            weightsum += this.CotanWeight(index, k, this.neighbourhoods[index], this.eWeights);
                            area += this.Area(index, k, this.neighbourhoods[index], this.eWeights);
                        }
                        weightsum /= area;
                    }

                    //encode base
                    for (int e2 = 0; e2 < this.neighbourhoods[index].Count; e2++)
                    {
                        int j = this.neighbourhoods[index][e2];
                        double val = 0;
                        if (this.laplacianType == LaplacianType.Kirchhoff)
                        {
                            val = -1;
                        }
                        else if (this.laplacianType == LaplacianType.Tutte)
                        {
                            val = 1.0 / this.neighbourhoods[index].Count;
                        }
                        else if (this.laplacianType == LaplacianType.MVC)
                        {
                            val = this.MVCWeight(index, e2, this.neighbourhoods[index], this.eWeights) / weightsum;
                        }
                        else if (this.laplacianType == LaplacianType.Cotan)
                        {
                            val = this.CotanWeight(index, e2, this.neighbourhoods[index], this.eWeights) / weightsum;
                        }
                        else if (this.laplacianType == LaplacianType.CotanA)
                        {
                            val = this.CotanWeight(index, e2, this.neighbourhoods[index], this.eWeights) / area;
                        }
                        // Values and indices are appended in step: one off-diagonal entry per
                        // neighbour, then the diagonal entry below, whose indices are added after
                        // the type branch.
                        matrixValues.Add(val);
                        matrixI.Add(index);
                        matrixJ.Add(j);

                        for (int i = 0; i < rsize; i++)
                            decodedVectors[i][index] = decodedVectors[i][index] + val * trajectories[j][i];
                    }

                    // Diagonal entry: the degree for Kirchhoff (whose off-diagonals are -1), -1
                    // for the types whose weights sum to 1, and minus the area-scaled weight sum
                    // for CotanA.
                    if (this.laplacianType == LaplacianType.Kirchhoff)
                    {
                        matrixValues.Add(this.neighbourhoods[index].Count);
                        for (int i = 0; i < rsize; i++)
                            decodedVectors[i][index] = decodedVectors[i][index] + this.neighbourhoods[index].Count * trajectories[index][i];
                    }
                    else if (this.laplacianType == LaplacianType.Tutte)
                    {
                        matrixValues.Add(-1);
                        for (int i = 0; i < rsize; i++)
                            decodedVectors[i][index] = decodedVectors[i][index] - trajectories[index][i];
                    }
                    else if (this.laplacianType == LaplacianType.MVC)
                    {
                        matrixValues.Add(-1);
                        for (int i = 0; i < rsize; i++)
                            decodedVectors[i][index] = decodedVectors[i][index] - trajectories[index][i];
                    }
                    else if (this.laplacianType == LaplacianType.Cotan)
                    {
                        matrixValues.Add(-1);
                        for (int i = 0; i < rsize; i++)
                            decodedVectors[i][index] = decodedVectors[i][index] - trajectories[index][i];
                    }
                    else if (this.laplacianType == LaplacianType.CotanA)
                    {
                        matrixValues.Add(-weightsum);
                        for (int i = 0; i < rsize; i++)
                            decodedVectors[i][index] = decodedVectors[i][index] - weightsum * trajectories[index][i];
                    }

                    matrixI.Add(index);
                    matrixJ.Add(index);

                    // Each delta is quantized, and the restored value replaces the exact delta in
                    // decodedVectors, so the solve below works on exactly what the decoder will
                    // reconstruct.
                    vertexData[index] = new int[this.baseSize];
                    vertexDataF[index] = new double[this.baseSize];
                    for (int j = 0; j < rsize; j++)
                    {
                        int quantized = quantizer.Quantize(decodedVectors[j][index]);
                        if (quantized != 0)
                        {
                            isAnchorComponentDecoded[j] = true;
                        }
                        residuals[j].Add(quantized);

                        decodedVectors[j][index] = quantizer.Restore(quantized);
                        vertexDataF[index][j] = decodedVectors[j][index];
                        vertexData[index][j] = quantized;
                    }
                }
                // sp0 is L stacked over empty component and anchor rows, with vertexCount +
                // components + anchorCount rows and vertexCount columns. sp1 is its transpose,
                // built by swapping the row and column lists. The extra rows receive unit entries
                // below.
                SparseMatrix sp0 = matrixFromAIJ(matrixValues, matrixI, matrixJ, vertexCount + allVertices.Count + this.anchorCount, vertexCount);
                SparseMatrix sp1 = matrixFromAIJ(matrixValues, matrixJ, matrixI, vertexCount, vertexCount + allVertices.Count + this.anchorCount);

                // The average mesh must be set before Execute for non-Tutte types, since both
                // eWeights and these vectors read its points. Prediction during traversal reads
                // these vectors for every type.
                if (this.laplacianType != LaplacianType.Tutte || this.encodeDuringTraversal)
                {
                    Vector avgX = new Vector(vertexCount), avgY = new Vector(vertexCount), avgZ = new Vector(vertexCount);
                    for (int i = 0; i < vertexCount; i++)
                    {
                        Point3D avg = this.avgMesh.Points[i];
                        avgX[i] = avg.X;
                        avgY[i] = avg.Y;
                        avgZ[i] = avg.Z;
                    }

                    // Multiplying by sp0 gives the average mesh's delta coordinates. The component
                    // and anchor rows are still empty at this point, so those entries are zero.
                    this.avgmdX = sp0 * avgX;
                    this.avgmdY = sp0 * avgY;
                    this.avgmdZ = sp0 * avgZ;
                }

                // Quantized coefficients of the component representatives, then of the anchors,
                // rsize values each. They form one block that Decode splits in the same order.
                this.anchorData = new List<int>();

                // Each representative gets a row with a single 1 in its column, fixing its
                // absolute coefficients. Laplacian rows sum to zero, so without one such row per
                // component each component's constant offset would be undetermined.
                for (int i = 0; i < allVertices.Count; i++)
                {
                    sp0[vertexCount + i, allVertices[i]] = 1;
                    sp1[allVertices[i], vertexCount + i] = 1;
                    for (int j = 0; j < rsize; j++)
                    {
                        int quantized = quantizer.Quantize(trajectories[allVertices[i]][j]);
                        if (quantized != 0)
                        {
                            isAnchorComponentDecoded[j] = true;
                        }
                        decodedVectors[j][vertexCount + i] = quantizer.Restore(quantized);
                        anchorData.Add(quantized);
                    }
                }

                SparseMatrix sm = null;
                SparseSolver solver = null;
                Vector[] vects = new Vector[rsize];
                Vector anchMultDecod = null;
                int[] anchors = new int[anchorCount];

                // Seed 0 makes the draw repeatable, so Decode gets the same anchors from the same
                // vertexCount and component list. Representatives and earlier anchors are redrawn,
                // so anchorCount must not exceed vertexCount minus the component count, or the
                // retry loop cannot finish.
                if (this.randomAnchors)
                {
                    Random rnd = new Random(0);
                    for (int i = 0; i < anchorCount; i++)
                    {
                        int inx = rnd.Next(vertexCount);
                        while (allVertices.Contains(inx) || this.arrayContainsValue(anchors, i, inx))
                            inx = rnd.Next(vertexCount);

                        anchors[i] = inx;

                        sp0[vertexCount + allVertices.Count + i, inx] = 1;
                        sp1[inx, vertexCount + allVertices.Count + i] = 1;

                        for (int j = 0; j < rsize; j++)
                        {
                            int quantized = quantizer.Quantize(trajectories[inx][j]);
                            if (quantized != 0)
                            {
                                isAnchorComponentDecoded[j] = true;
                            }
                            decodedVectors[j][vertexCount + allVertices.Count + i] = quantizer.Restore(quantized);
                            anchorData.Add(quantized);
                        }
                    }

                    // sm = sp1 × sp0 is the normal-equation matrix of the stacked system; solving
                    // sm x = sp1 b gives the least-squares coefficients.
                    sm = sp1 * sp0;
                }
                else
                {
                    // Greedy placement. Each round solves for component 0 alone with the anchors
                    // chosen so far, then takes the vertex whose reconstructed first coefficient
                    // differs most from the original. The matrix and solver are rebuilt every
                    // round because each new anchor adds a row. If no error exceeds 0, vertex 0 is
                    // taken.
                    for (int i = 0; i < anchorCount; i++)
                    {
                        sm = sp1 * sp0;
                        if (solver != null)
                            solver.Dispose();
                        solver = new SparseSolver(sm);
                        anchMultDecod = sp1 * decodedVectors[0];
                        vects[0] = solver.Solve(anchMultDecod);

                        int anchInx = 0;
                        double errMax = 0;
                        for (int j = 0; j < vertexCount; j++)
                        {
                            double err = Math.Abs(vects[0][j] - trajectories[j][0]);
                            if (err > errMax)
                            {
                                errMax = err;
                                anchInx = j;
                            }
                        }

                        anchors[i] = anchInx;

                        sp0[vertexCount + allVertices.Count + i, anchInx] = 1;
                        sp1[anchInx, vertexCount + allVertices.Count + i] = 1;

                        for (int j = 0; j < rsize; j++)
                        {
                            int quantized = quantizer.Quantize(trajectories[anchInx][j]);
                            if (quantized != 0)
                            {
                                isAnchorComponentDecoded[j] = true;
                            }
                            decodedVectors[j][vertexCount + allVertices.Count + i] = quantizer.Restore(quantized);

                            anchorData.Add(quantized);
                        }
                    }

                    sm = sp1 * sp0;
                }
                if (solver != null)
                    solver.Dispose();
                // The final solver covers all chosen anchors and is reused for every component.
                solver = new SparseSolver(sm);

                // Solves only flagged components; the others stay zero vectors of the full row
                // length.
                for (int i = 0; i < rsize; i++)
                {
                    if (isAnchorComponentDecoded[i])
                    {
                        if (anchMultDecod != null)
                            anchMultDecod.Dispose();
                        anchMultDecod = sp1 * decodedVectors[i];
                        vects[i] = solver.Solve(anchMultDecod);

                    }
                    else
                    {
                        //in this case a base vector has only zero residuals in anchors
                        //we must not solve for this base vector using the anchors
                        vects[i] = new Vector(vertexCount + allVertices.Count + this.anchorCount);
                    }
                }
                solver.Dispose();

                // The reconstructed coefficients replace the originals, so the result meshes below
                // show what Decode will produce rather than the input.
                for (int i = 0; i < vertexCount; i++)
                {
                    for (int j = 0; j < rsize; j++)
                    {
                        this.trajectories[i][j] = vects[j][i];
                    }
                }

                this.firstTriangles = new List<int>();

                MemoryStream os = new MemoryStream();

                EdgebreakerCompressor ebc = new EdgebreakerCompressor();
                ebc.OutputStream = os;

                // In traversal mode, the Run below raises a first-triangle event that calls
                // encodeTriangle and new-vertex events that call predictAndEncode.
                // residualsTraversal then fills in traversal order, and isDecoded tracks which
                // vertices a decoder would already know.
                if (encodeDuringTraversal)
                {
                    residualsTraversal = new List<int>[rsize];
                    for (int i = 0; i < rsize; i++)
                    {
                        residualsTraversal[i] = new List<int>();
                    }
                    ebc.firstTriangleEventHandler += new EventHandler(encodeTriangle);
                    ebc.newVectorEventHandler += new EventHandler(predictAndEncode);
                    isDecoded = new bool[vertexCount];
                }

                ebc.Run(triangles, vertexCount);

                int nonZeroComponents = 0;
                // Writes the traversal flag, then one arithmetic-coded block per component, rsize
                // blocks in all, which Decode reads back with one loop over its basis vectors.
                writer.Write(encodeDuringTraversal);
                for (int i = 0; i < rsize; i++)
                {
                    List<int> myResiduals = this.residuals[i];
                    // In traversal mode the prediction residuals replace the per-vertex quantized
                    // deltas.
                    if (encodeDuringTraversal)
                    {
                        myResiduals = this.residualsTraversal[i];
                    }
                    // Every component is written, since Decode reads one block per basis vector.
                    bool hasNonZero = false;
                    foreach (int res in myResiduals)
                    {
                        if (res != 0)
                        {
                            hasNonZero = true;
                            break;
                        }
                    }
                    ArithCoder.encode(myResiduals.ToArray(), outStream);
                    // nonZeroComponents only drives this message; it does not change what is
                    // written.
                    if (hasNonZero)
                    {
                        nonZeroComponents++;
                    }
                    else
                    {
                        Console.WriteLine("Component {0} has only zero residuals. Consider removing", i);
                    }
                }

                // Remaining stream order: first-triangle values (traversal only), anchor data, the
                // random-anchor flag and, for greedy anchors, their vertex indices.
                if (encodeDuringTraversal)
                {
                    ArithCoder.encode(firstTriangles.ToArray(), outStream);
                }
                ArithCoder.encode(anchorData.ToArray(), outStream);

                writer.Write(randomAnchors);
                if (!randomAnchors)
                    ArithCoder.encode(anchors, outStream);

                // Expands each vertex's reconstructed coefficients back into a trajectory of
                // frameCount × 3 values through the PCA basis.
                ThreadedExecution<double[], double[]> decoding = new ThreadedExecution<double[], double[]>(this.trajectories, this.Decode);
                {
                    double[][] decoded = decoding.Execute();

                    this.trajectories = decoded;
                }
                this.result = new TriangleMesh[input.Length];
                // Frame i of vertex j sits at indices 3i, 3i+1 and 3i+2 of its trajectory, as
                // initTrajectories laid it out.
                for (int i = 0; i < frameCount; i++)
                {
                    TriangleMesh frame2 = new TriangleMesh();
                    frame2.Triangles = triangles;
                    Point3D[] points = new Point3D[vertexCount];
                    for (int j = 0; j < vertexCount; j++)
                    {
                        Point3D p = new Point3D(trajectories[j][i * 3], trajectories[j][i * 3 + 1], trajectories[j][i * 3 + 2]);
                        points[j] = p;
                    }
                    frame2.Points = points;
                    result[i] = frame2;
                }
                // For example, 12,000 bytes for 1,000 vertices over 48 frames gives 8 × 12000 /
                // 48000 = 2 bits per vertex per frame.
                int totalPoints = vertexCount * frameCount;
                int length = (int)outStream.Position - position;
                this.bpfv = 1.0 * 8 * length / totalPoints;
            }
            finally
            {
                // The stream is closed even when an exception escapes, so callers cannot write to
                // it afterwards.
                if (outStream != null)
                    outStream.Close();
            }
        }

        /// <summary>
        /// Shared between Execute and Decode: Execute creates it only when it is null, while Decode
        /// always replaces it with one read from the stream.
        /// </summary>
        PCA pca;
        /// <summary>
        /// Set only by the call that builds the PCA; later Execute calls reuse it for the quantizer
        /// step.
        /// </summary>
        double avgEdgeLength;

        int[][] vertexData;
        double[][] vertexDataF;

        /// <summary>
        /// anchorData collects the quantized anchor-block values; firstTriangles collects the raw
        /// first-triangle values written in traversal mode.
        /// </summary>
        List<int> anchorData;
        List<int> firstTriangles;

        List<int>[] residuals;
        /// <summary>
        /// Residuals per component, in the order the traversal reaches new vertices.
        /// </summary>
        List<int>[] residualsTraversal;
        IQuantizer quantizer;

        List<int>[] neighbourhoods;
        /// <summary>
        /// Edge lengths of avgMesh keyed by Line. An absent key for the edge between two
        /// consecutive neighbours makes the weight functions fall back to a fixed angle instead.
        /// </summary>
        Dictionary<Line, double> eWeights;

        /// <summary>
        /// Column index and value pair. Ordering compares the column index only, so Sort puts each
        /// row's entries in ascending column order.
        /// </summary>
        struct IndexValuePair : IComparable
        {
            public int index;
            public double value;
            public IndexValuePair(int i, double v)
            {
                this.index = i;
                this.value = v;
            }

            public int CompareTo(object obj)
            {
                return this.index.CompareTo(((IndexValuePair)obj).index);
            }
        }

        /// <summary>
        /// Builds a compressed-row matrix from triplets; passing the row and column lists swapped
        /// yields the transpose. For example, (row 0, col 1, a), (0, 0, b) and (1, 1, c) give val =
        /// [b, a, c], colInx = [0, 1, 1], pos = [0, 2, 3].
        /// </summary>
        public static SparseMatrix matrixFromAIJ(List<double> A, List<int> I, List<int> J, int rowCount, int colCount)
        {
            List<IndexValuePair>[] II = new List<IndexValuePair>[rowCount];
            for (int i = 0; i < rowCount; i++)
            {
                II[i] = new List<IndexValuePair>();
            }
            for (int i = 0; i < A.Count; i++)
            {
                II[I[i]].Add(new IndexValuePair(J[i], A[i]));
            }
            for (int i = 0; i < II.Length; i++)
            {
                II[i].Sort();
            }
            // val and colInx hold the entries row by row, and pos[r] is the offset of row r's
            // first entry.
            double[] val = new double[A.Count];
            int[] pos = new int[II.Length + 1];
            int[] colInx = new int[A.Count];
            int k = 0, k0 = 0;
            for (int i = 0; i < rowCount; i++)
            {
                pos[i] = k0;
                for (int j = 0; j < II[i].Count; j++)
                {
                    val[k] = II[i][j].value;
                    colInx[k] = II[i][j].index;
                    k++;
                }
                k0 += II[i].Count;

            }
            // The final pointer equals the total entry count, closing the last row.
            pos[pos.Length - 1] = k0;
            SparseMatrix sp = new SparseMatrix(val, pos, colInx);
            // The requested shape is enforced because the trailing component and anchor rows of
            // sp0, and the matching columns of sp1, have no entries yet when built. They are
            // assigned later by index.
            if (sp.Rows != rowCount)
            {
                sp.Rows = rowCount;
            }
            if (sp.Cols != colCount)
            {
                sp.Cols = colCount;
            }
            return sp;
        }

        /// <summary>
        /// ThreadedExecution callback: passes one vertex trajectory to pca.GetCoefs with baseSize
        /// as the count; the params argument is not read.
        /// </summary>
        double[] GetCoefs(double[] data, params object[] parameters)
        {
            return this.pca.GetCoefs(data, baseSize);
        }

        /// <summary>
        /// Decodes a trajectory.
        /// </summary>
        /// <param name="encoded">the vector to decode</param>
        /// <param name="parameters">NA</param> 
        double[] Decode(double[] encoded, params object[] parameters)
        {
            return this.pca.Decode(encoded);
        }

        /// <summary>
        /// Gets up to count already decoded vertices, starting with the given
        /// triangle vertices and spreading over their neighbours.
        /// </summary>
        /// <returns>list of vertex indices</returns>
        List<int> getDecodedNeighbours(int v1, int v2, int v3, int count)
        {
            // The three given vertices are returned first, decoded or not, so the result always
            // has at least three entries. Each round scans the neighbours of the previous round's
            // finds and takes decoded ones not yet listed. It stops at count or after a round adds
            // nothing. For example, count 10 with 5 decoded vertices around the seeds and none
            // beyond them returns 8.
            List<int> stack = new List<int>();
            stack.Add(v1);
            stack.Add(v2);
            stack.Add(v3);
            List<int> set = new List<int>();
            set.Add(v1);
            set.Add(v2);
            set.Add(v3);
            bool newNeighs = true;
            while (stack.Count < count && newNeighs != false)
            {

                newNeighs = false;
                List<int> nextSet = new List<int>();
                foreach (int v in set)
                {
                    foreach (int n in this.neighbourhoods[v])
                    {
                        if (isDecoded[n] && !stack.Contains(n))
                        {
                            if (!nextSet.Contains(n))
                            {
                                nextSet.Add(n);
                            }
                            if (stack.Count < count)
                            {
                                stack.Add(n);
                                newNeighs = true;
                            }
                        }
                    }

                }
                set = nextSet;
            }
            return stack;


        }
        /// <summary>
        /// First-triangle event: records the three vertices' quantized deltas raw, component by
        /// component in v1, v2, v3 order, and marks the vertices decoded. With baseSize 2, for
        /// example, the list gets v1[0], v2[0], v3[0], v1[1], v2[1], v3[1]; decodeTriangle reads
        /// them in that order.
        /// </summary>
        private void encodeTriangle(object source, EventArgs args)
        {
            if (this.encodeDuringTraversal)
            {
                TopologyEventData TED = (TopologyEventData)args;
                int v1 = TED.LeftCornerVertexIndex;
                int v2 = TED.RightCornerVertexIndex;
                int v3 = TED.CornerVertexIndex;
                int dims = this.baseSize;

                for (int i = 0; i < dims; i++)
                {
                    this.firstTriangles.Add(this.vertexData[v1][i]);
                    this.firstTriangles.Add(this.vertexData[v2][i]);
                    this.firstTriangles.Add(this.vertexData[v3][i]);
                }
                this.isDecoded[v1] = true;
                this.isDecoded[v2] = true;
                this.isDecoded[v3] = true;
            }
        }

        /// <summary>
        /// New-vertex event: c is the vertex being added, and o, v and n are already decoded and
        /// seed the neighbour search.
        /// </summary>
        void predictAndEncode(object sender, EventArgs args)
        {
            TopologyEventData TED = (TopologyEventData)args;
            int v = TED.LeftCornerVertexIndex;
            int n = TED.RightCornerVertexIndex;
            int c = TED.CornerVertexIndex;
            int o = TED.OpositeCornerVertexIndex;

            double[] newV = null;

            List<int> neighbours = this.getDecodedNeighbours(o, v, n, this.spreadSize);
            int noNeigh = neighbours.Count;
            // ST holds the neighbours' average-mesh delta coordinates, one row each, and B holds
            // c's. Q = B (STᵀST)⁻¹ STᵀ is the row of least-norm weights with Q × ST = B, so c's
            // average delta is written as a blend of its neighbours'. The inverse needs the
            // neighbour rows to span three dimensions.
            Matrix ST = new Matrix(noNeigh, 3);
            for (int i = 0; i < noNeigh; i++)
            {
                ST[i, 0] = this.avgmdX[neighbours[i]];
                ST[i, 1] = this.avgmdY[neighbours[i]];
                ST[i, 2] = this.avgmdZ[neighbours[i]];
            }
            Matrix B = new Matrix(1, 3);
            B[0, 0] = this.avgmdX[c];
            B[0, 1] = this.avgmdY[c];
            B[0, 2] = this.avgmdZ[c];

            Matrix STT = ST.Transpose();
            Matrix STTST = STT * ST;
            Matrix matrixBeforeInverse = STTST.Inverse();
            Matrix Q = B * matrixBeforeInverse * STT;
            newV = new double[this.baseSize];
            // The same blend is applied to the neighbours' restored quantized deltas in every PCA
            // component.
            for (int j = 0; j < this.baseSize; j++)
            {
                for (int i = 0; i < noNeigh; i++)
                {
                    newV[j] += Q[0, i] * this.vertexDataF[neighbours[i]][j];
                }
            }

            // Only the difference between c's stored integer and the quantized prediction is kept.
            // The decoder forms the same prediction from the same restored values and adds the
            // difference back, recovering the exact integer. For example, a stored 7 with a
            // prediction quantizing to 5 gives a residual of 2.
            int quV;
            int delta;

            for (int i = 0; i < this.baseSize; i++)
            {
                quV = quantizer.Quantize(newV[i]);

                delta = this.vertexData[c][i] - quV;
                if (this.encodeDuringTraversal)
                {
                    residualsTraversal[i].Add(delta);
                }
            }

            // Marking c lets later predictions use it as a neighbour.
            isDecoded[c] = true;
        }

        /// <summary>
        /// Decoder cursor for the first-triangle block: decodedFT holds the values and
        /// decodedFTPosition the next index.
        /// </summary>
        int[] decodedFT;
        int decodedFTPosition;

        /// <summary>
        /// Residual blocks per component, indexed by decodedDataPosition in traversal order, or by
        /// vertex index when traversal is off.
        /// </summary>
        int[][] decodedData;

        int decodedDataPosition;

        /// <summary>
        /// Mirror of encodeTriangle: allocates the three vertices' arrays and consumes 3 × baseSize
        /// values from decodedFT in the same interleaved order.
        /// </summary>
        private void decodeTriangle(object sender, EventArgs args)
        {
            if (this.encodeDuringTraversal)
            {
                TopologyEventData TED = (TopologyEventData)args;
                int v1 = TED.LeftCornerVertexIndex;
                int v2 = TED.RightCornerVertexIndex;
                int v3 = TED.CornerVertexIndex;
                int dims = this.baseSize;
                this.vertexDataF[v1] = new double[dims];
                this.vertexDataF[v2] = new double[dims];
                this.vertexDataF[v3] = new double[dims];
                this.vertexData[v1] = new int[dims];
                this.vertexData[v2] = new int[dims];
                this.vertexData[v3] = new int[dims];

                for (int i = 0; i < dims; i++)
                {
                    this.vertexData[v1][i] = this.decodedFT[decodedFTPosition++];
                    this.vertexDataF[v1][i] = this.quantizer.Restore(this.vertexData[v1][i]);
                    this.vertexData[v2][i] = this.decodedFT[decodedFTPosition++];
                    this.vertexDataF[v2][i] = this.quantizer.Restore(this.vertexData[v2][i]);
                    this.vertexData[v3][i] = this.decodedFT[decodedFTPosition++];
                    this.vertexDataF[v3][i] = this.quantizer.Restore(this.vertexData[v3][i]);
                }

                this.isDecoded[v1] = true;
                this.isDecoded[v2] = true;
                this.isDecoded[v3] = true;
            }
        }

        /// <summary>
        /// Mirror of predictAndEncode: repeats the prediction from the decoder's restored values
        /// and adds the next residual of each component. The result matches only if the traversal
        /// visits vertices in the same order with the same isDecoded state as during encoding.
        /// </summary>
        void predictAndDecode(object sender, EventArgs args)
        {
            TopologyEventData TED = (TopologyEventData)args;
            int v = TED.LeftCornerVertexIndex;
            int n = TED.RightCornerVertexIndex;
            int c = TED.CornerVertexIndex;
            int o = TED.OpositeCornerVertexIndex;

            double[] newV = null;

            List<int> neighbours = this.getDecodedNeighbours(o, v, n, this.spreadSize);
            int noNeigh = neighbours.Count;
            Matrix ST = new Matrix(noNeigh, 3);
            for (int i = 0; i < noNeigh; i++)
            {
                ST[i, 0] = this.avgmdX[neighbours[i]];
                ST[i, 1] = this.avgmdY[neighbours[i]];
                ST[i, 2] = this.avgmdZ[neighbours[i]];
            }
            Matrix B = new Matrix(1, 3);
            B[0, 0] = this.avgmdX[c];
            B[0, 1] = this.avgmdY[c];
            B[0, 2] = this.avgmdZ[c];

            Matrix STT = ST.Transpose();
            Matrix STTST = STT * ST;
            Matrix matrixBeforeInverse = STTST.Inverse();
            Matrix Q = B * matrixBeforeInverse * STT;
            newV = new double[this.baseSize];
            for (int j = 0; j < this.baseSize; j++)
            {
                for (int i = 0; i < noNeigh; i++)
                {
                    newV[j] += Q[0, i] * this.vertexDataF[neighbours[i]][j];
                }
            }

            this.vertexDataF[c] = new double[this.baseSize];
            this.vertexData[c] = new int[this.baseSize];

            int quV;
            int delta;

            for (int i = 0; i < this.baseSize; i++)
            {
                quV = this.quantizer.Quantize(newV[i]);
                delta = this.decodedData[i][decodedDataPosition];
                this.vertexData[c][i] = quV + delta;
                this.vertexDataF[c][i] = this.quantizer.Restore(this.vertexData[c][i]);
            }
            // One residual per component is consumed for each new vertex, so the position advances
            // once, after the loop.
            this.decodedDataPosition++;
            this.isDecoded[c] = true;
        }

        /// <summary>
        /// Which vertices are already known at the current point of the traversal;
        /// getDecodedNeighbours selects only these.
        /// </summary>
        bool[] isDecoded;

        public TriangleMesh[] Decode(Stream stream)
        {
            // Reads the stream in the order Execute wrote it. Connectivity and average positions
            // come from avgMesh, which must match the encoder's triangles and average mesh. Only
            // the Tutte choice is read from the stream; any other type must already be set through
            // Laplacian.
            BinaryReader reader = new BinaryReader(stream);
            double eps = reader.ReadDouble();
            this.anchorCount = reader.ReadInt32();
            this.trajectories = null;
            int frameCount = reader.ReadInt32();
            bool tutteOn = reader.ReadBoolean();
            // A false flag keeps the current laplacianType; the message prints MV whatever that
            // type is.
            if (tutteOn)
            {
                this.laplacianType = LaplacianType.Tutte;
                Console.WriteLine("Using Tutte Laplacian");
            }
            else
            {
                Console.WriteLine("Using MV Laplacian");
            }

            // Without points, the vertex count is the highest triangle index plus one; indices up
            // to 499, for example, give 500.
            int vertexCount = 0;
            if (this.avgMesh.Points != null)
                vertexCount = this.avgMesh.Points.Length;
            else
            {
                int max = 0;
                foreach (Triangle t in this.avgMesh.Triangles)
                {
                    if (t.V1 > max)
                        max = t.V1;
                    if (t.V2 > max)
                        max = t.V2;
                    if (t.V3 > max)
                        max = t.V3;
                }
                vertexCount = max + 1;
            }

            // Reads the basis written after the header; its vector count becomes baseSize and sets
            // how many residual blocks follow.
            pca = new PCA(stream, false);
            this.baseSize = pca.Basis.Length;
            Console.WriteLine("Used {0} basis vectors", this.baseSize);
            this.trajectories = new double[vertexCount][];

            for (int v = 0; v < this.trajectories.Length; v++)
            {
                this.trajectories[v] = new double[this.baseSize];
            }

            Triangle[] triangles = this.avgMesh.Triangles;

            this.quantizer = new UniformQuantizer(eps);

            this.neighbourhoods = new List<int>[vertexCount];
            this.eWeights = new Dictionary<Line, double>();

            for (int i = 0; i < this.neighbourhoods.Length; i++)
            {
                this.neighbourhoods[i] = new List<int>();
            }

            foreach (Triangle tri in triangles)
            {
                if (!this.neighbourhoods[tri.V1].Contains(tri.V2))
                {
                    this.neighbourhoods[tri.V1].Add(tri.V2);
                }
                if (!this.neighbourhoods[tri.V1].Contains(tri.V3))
                {
                    this.neighbourhoods[tri.V1].Add(tri.V3);
                }
                if (!this.neighbourhoods[tri.V2].Contains(tri.V1))
                {
                    this.neighbourhoods[tri.V2].Add(tri.V1);
                }
                if (!this.neighbourhoods[tri.V2].Contains(tri.V3))
                {
                    this.neighbourhoods[tri.V2].Add(tri.V3);
                }
                if (!this.neighbourhoods[tri.V3].Contains(tri.V1))
                {
                    this.neighbourhoods[tri.V3].Add(tri.V1);
                }
                if (!this.neighbourhoods[tri.V3].Contains(tri.V2))
                {
                    this.neighbourhoods[tri.V3].Add(tri.V2);
                }

                // Edge lengths need avgMesh points. Without them eWeights stays empty, which works
                // only for Tutte and Kirchhoff, whose rows never read edge lengths.
                if (this.avgMesh.Points != null)
                {
                    Line l;
                    l = new Line(tri.V1, tri.V2, false);
                    if (!this.eWeights.ContainsKey(l))
                    {
                        this.eWeights.Add(l, avel(tri.V1, tri.V2, input));
                    }
                    l = new Line(tri.V1, tri.V3, false);
                    if (!this.eWeights.ContainsKey(l))
                    {
                        this.eWeights.Add(l, avel(tri.V1, tri.V3, input));
                    }
                    l = new Line(tri.V3, tri.V2, false);
                    if (!this.eWeights.ContainsKey(l))
                    {
                        this.eWeights.Add(l, avel(tri.V3, tri.V2, input));
                    }
                }

            }

            // find the surface conn comp
            List<int> others = new List<int>();
            // Same component search as in Execute, so others lists the same representatives in the
            // same order, matching the layout of the anchor block.
            bool[] vTested = new bool[vertexCount];
            int e = 0;
            while (e < vertexCount)
            {
                int v = 0;
                for (; vTested[v]; v++) ;
                vTested[v] = true;
                e++;

                others.Add(v);
                List<int> vertsToTest = new List<int>();
                foreach (int x in this.neighbourhoods[v])
                {
                    vertsToTest.Add(x);
                }

                while (vertsToTest.Count > 0)
                {
                    /*
                     * take the last element and remove it
                     * note: for better performance it is used as a stack
                     */
                    int last = vertsToTest[vertsToTest.Count - 1];
                    vertsToTest.RemoveAt(vertsToTest.Count - 1);

                    //if not tested then it test its neighbours
                    if (!vTested[last])
                    {
                        vTested[last] = true;
                        e++;
                        foreach (int x in this.neighbourhoods[last])
                        {
                            vertsToTest.Add(x);
                        }
                    }
                }
            }

            //now starts matrix
            List<double> values = new List<double>();
            List<int> indexI = new List<int>();
            List<int> indexJ = new List<int>();

            // The Laplacian is rebuilt exactly as in Execute, but not applied to any data; the
            // deltas come from the stream instead.
            CornerTable cornerTable = new CornerTable(this.avgMesh.Triangles, vertexCount);
            for (int i = 0; i < vertexCount; i++)
            {
                this.neighbourhoods[i] = cornerTable.VertexNeighbours(i);
            }

            for (int index = 0; index < vertexCount; index++)
            {
                double weightsum = 0;
                if (this.laplacianType == LaplacianType.MVC)
                {
                    for (int k = 0; k < this.neighbourhoods[index].Count; k++)
                        weightsum += MVCWeight(index, k, this.neighbourhoods[index], this.eWeights);
                }
                if (this.laplacianType == LaplacianType.Cotan)
                {
                    for (int k = 0; k < this.neighbourhoods[index].Count; k++)
                        weightsum += this.CotanWeight(index, k, this.neighbourhoods[index], this.eWeights);
                }
                double area = 0;
                if (this.laplacianType == LaplacianType.CotanA)
                {
                    for (int k = 0; k < this.neighbourhoods[index].Count; k++)
                    {
                        weightsum += this.CotanWeight(index, k, this.neighbourhoods[index], this.eWeights);
                        area += this.Area(index, k, this.neighbourhoods[index], this.eWeights);
                    }
                    weightsum /= area;
                }

                for (int e2 = 0; e2 < this.neighbourhoods[index].Count; e2++)
                {
                    int j = this.neighbourhoods[index][e2];
                    double val = 0;
                    if (this.laplacianType == LaplacianType.Kirchhoff)
                    {
                        val = -1;
                    }
                    else if (this.laplacianType == LaplacianType.Tutte)
                    {
                        val = 1.0 / this.neighbourhoods[index].Count;
                    }
                    else if (this.laplacianType == LaplacianType.MVC)
                    {
                        val = MVCWeight(index, e2, this.neighbourhoods[index], this.eWeights) / weightsum;
                    }
                    else if (this.laplacianType == LaplacianType.Cotan)
                    {
                        val = this.CotanWeight(index, e2, this.neighbourhoods[index], this.eWeights) / weightsum;
                    }
                    else if (this.laplacianType == LaplacianType.CotanA)
                    {
                        val = this.CotanWeight(index, e2, this.neighbourhoods[index], this.eWeights) / area;
                    }
                    values.Add(val);
                    indexI.Add(index);
                    indexJ.Add(j);
                }
                if (this.laplacianType == LaplacianType.Kirchhoff)
                {
                    values.Add(this.neighbourhoods[index].Count);
                }
                else if (this.laplacianType == LaplacianType.Tutte)
                {
                    values.Add(-1);
                }
                else if (this.laplacianType == LaplacianType.MVC)
                {
                    values.Add(-1);
                }
                else if (this.laplacianType == LaplacianType.Cotan)
                {
                    values.Add(-1);
                }
                else if (this.laplacianType == LaplacianType.CotanA)
                {
                    values.Add(-weightsum);
                }
                indexI.Add(index);
                indexJ.Add(index);

            }
            SparseMatrix sp0 = matrixFromAIJ(values, indexI, indexJ, vertexCount + others.Count + this.anchorCount, vertexCount);
            SparseMatrix sp1 = matrixFromAIJ(values, indexJ, indexI, vertexCount, vertexCount + others.Count + this.anchorCount);

            // predictAndDecode reads these vectors, so a traversal-mode stream needs avgMesh
            // points.
            if (this.avgMesh.Points != null)
            {
                Vector avgX = new Vector(vertexCount), avgY = new Vector(vertexCount), avgZ = new Vector(vertexCount);
                for (int i = 0; i < vertexCount; i++)
                {
                    Point3D avg = this.avgMesh.Points[i];
                    avgX[i] = avg.X;
                    avgY[i] = avg.Y;
                    avgZ[i] = avg.Z;
                }

                this.avgmdX = sp0 * avgX;
                this.avgmdY = sp0 * avgY;
                this.avgmdZ = sp0 * avgZ;
            }

            Vector[] decodedVectors = new Vector[this.baseSize];

            // Reads the traversal flag, then baseSize residual blocks and, in traversal mode, the
            // first-triangle block, in the order Execute wrote them.
            encodeDuringTraversal = reader.ReadBoolean();
            Console.WriteLine("Delta prediction " + (this.encodeDuringTraversal ? "ON" : "OFF"));
            this.decodedData = new int[this.baseSize][];
            for (int i = 0; i < this.baseSize; i++)
            {
                this.decodedData[i] = ArithCoder.decode(stream);
            }

            if (this.encodeDuringTraversal)
            {
                this.decodedFT = ArithCoder.decode(stream);
            }

            this.decodedDataPosition = 0;
            this.decodedFTPosition = 0;
            this.vertexData = new int[vertexCount][];
            this.vertexDataF = new double[vertexCount][];

            // In traversal mode, an Edgebreaker run over the same triangles replays the encoder's
            // event order. Otherwise each block is already in vertex order and is restored
            // directly.
            if (encodeDuringTraversal)
            {
                EdgebreakerCompressor ebc = new EdgebreakerCompressor();

                ebc.firstTriangleEventHandler += new EventHandler(this.decodeTriangle);
                ebc.newVectorEventHandler += new EventHandler(this.predictAndDecode);
                this.isDecoded = new bool[vertexCount];

                ebc.Run(triangles, vertexCount);
            }
            else
            {
                for (int i = 0; i < vertexCount; i++)
                {
                    this.vertexDataF[i] = new double[this.baseSize];
                    for (int j = 0; j < this.baseSize; j++)
                    {
                        vertexDataF[i][j] = quantizer.Restore(this.decodedData[j][i]);
                    }
                }
            }

            // Anchor block: baseSize values for each component representative and then for each
            // anchor, placed in the extra rows of the right-hand sides.
            int[] anchor_comp_vertex_inx = ArithCoder.decode(stream);

            for (int i = 0; i < this.baseSize; i++)
            {
                decodedVectors[i] = new Vector(vertexCount + others.Count + this.anchorCount);


                for (int j = 0; j < vertexCount; j++)
                {
                    decodedVectors[i][j] = this.vertexDataF[j][i];
                }
            }


            // Row-major over the extra rows. For example, with baseSize 2, one component and two
            // anchors, the block holds 6 values, two per row for rows vertexCount to vertexCount +
            // 2.
            int currnt = 0;
            for (int i = 0; i < others.Count + this.anchorCount; i++)
            {
                for (int j = 0; j < this.baseSize; j++)
                {
                    decodedVectors[j][vertexCount + i] = this.quantizer.Restore(anchor_comp_vertex_inx[currnt++]);
                }
            }

            for (int i = 0; i < others.Count; i++)
            {
                sp0[vertexCount + i, others[i]] = 1;
                sp1[others[i], vertexCount + i] = 1;
            }

            SparseMatrix sm = null;
            // The random-anchor flag follows the anchor block, matching the order Execute wrote
            // them in.
            randomAnchors = reader.ReadBoolean();
            int[] anchors = new int[anchorCount];

            // Regenerates the encoder's random anchors: the same seed, the same exclusions, the
            // same vertexCount and the same component list give the same sequence.
            if (randomAnchors)
            {
                Random rnd = new Random(0);
                for (int i = 0; i < anchorCount; i++)
                {
                    int inx = rnd.Next(vertexCount);
                    while (others.Contains(inx) || this.arrayContainsValue(anchors, i, inx))
                        inx = rnd.Next(vertexCount);

                    anchors[i] = inx;

                    sp0[vertexCount + others.Count + i, inx] = 1;
                    sp1[inx, vertexCount + others.Count + i] = 1;
                }
                sm = sp1 * sp0;
            }
            else
            {
                anchors = ArithCoder.decode(stream);

                for (int i = 0; i < anchors.Length; i++)
                {
                    int inx = anchors[i];
                    sp0[vertexCount + others.Count + i, inx] = 1;
                    sp1[inx, vertexCount + others.Count + i] = 1;
                }

                sm = sp1 * sp0;
            }


            // Least-squares solve per component with the normal matrix sm and the right-hand side
            // sp1 × the decoded values.
            SparseSolver solver = new SparseSolver(sm);
            Vector[] vects = new Vector[this.baseSize];

            for (int i = 0; i < this.baseSize; i++)
            {
                Vector solVec = sp1 * decodedVectors[i];
                vects[i] = solver.Solve(solVec);
            }
            solver.Dispose();

            for (int i = 0; i < vertexCount; i++)
            {
                for (int j = 0; j < this.baseSize; j++)
                {
                    this.trajectories[i][j] = vects[j][i];
                }
            }

            // Coefficients go back through the PCA basis to frameCount × 3 coordinates per vertex.
            ThreadedExecution<double[], double[]> decoding = new ThreadedExecution<double[], double[]>(this.trajectories, this.Decode);
            {
                double[][] decoded = decoding.Execute();

                this.trajectories = decoded;
            }
            result = new TriangleMesh[frameCount];
            for (int i = 0; i < frameCount; i++)
            {
                TriangleMesh frame2 = new TriangleMesh();
                frame2.Triangles = triangles;
                Point3D[] points = new Point3D[vertexCount];
                for (int j = 0; j < vertexCount; j++)
                {
                    Point3D p = new Point3D(trajectories[j][i * 3], trajectories[j][i * 3 + 1], trajectories[j][i * 3 + 2]);
                    points[j] = p;
                }
                frame2.Points = points;
                result[i] = frame2;

            }

            return result;
        }

        /// <summary>
        /// One third of the area of triangle (i, n[j-1], n[j]) by Heron's formula, or 0 when the
        /// edge between the two neighbours is absent. For example, sides 3, 4 and 5 give p = 6,
        /// area √(6·3·2·1) = 6 and a result of 2. The previous index wraps, so j = 0 uses the last
        /// neighbour.
        /// </summary>
        double Area(int i, int j, List<int> n, Dictionary<Line, double> qELs)
        {
            int prevInx = ((j - 1) + n.Count) % n.Count;
            double w1 = qELs[new Line(i, n[prevInx], false)];
            double w2 = qELs[new Line(i, n[j], false)];
            if (qELs.ContainsKey(new Line(n[prevInx], n[j], false)))
            {
                double w3 = qELs[new Line(n[prevInx], n[j], false)];
                double p = (w1 + w2 + w3) / 2;
                double tr1 = Math.Sqrt(p * (p - w1) * (p - w2) * (p - w3));
                return tr1/3;
            }
            return 0;
        }

        /// <summary>
        /// Distance between the two vertices in avgMesh, using Point3D subtraction and Abs.
        /// </summary>
        double avel(int p, int q, TriangleMesh[] input)
        {
            Point3D frame = avgMesh.Points[p];
            Point3D fp = avgMesh.Points[q];
            return (frame - fp).Abs();
        }

        /// <summary>
        /// Half the sum of the cotangents of the two angles opposite edge (i, n[j]): alpha at
        /// n[j-1] in triangle (i, n[j-1], n[j]), and beta at n[j+1] in triangle (i, n[j], n[j+1]),
        /// both from edge lengths by the law of cosines. The variables named cot hold the angles
        /// themselves; the cotangent is taken in the sum.
        /// </summary>
        double CotanWeight(int i, int j, List<int> n, Dictionary<Line, double> qELs)
        {
            int prevInx = ((j - 1) + n.Count) % n.Count;
            int nextInx = ((j + 1)) % n.Count;

            double w1 = qELs[new Line(i, n[prevInx], false)];
            double w2 = qELs[new Line(i, n[j], false)];
            double w3 = qELs[new Line(i, n[nextInx], false)];

            double cotAlpha, cotBeta, cosAlpha, cosBeta;
            if (qELs.ContainsKey(new Line(n[prevInx], n[j], false)))
            {
                double w4 = qELs[new Line(n[prevInx], n[j], false)];
                // Sides w1 and w4 enclose the angle at n[j-1], and w2 lies opposite it. Clamping
                // keeps Acos defined when rounding pushes the ratio past ±1.
                cosAlpha = (w1 * w1 + w4 * w4 - w2 * w2) / (2 * w1 * w4);
                if (cosAlpha < -1)
                    cosAlpha = -1;
                if (cosAlpha > 1)
                    cosAlpha = +1;
                cotAlpha = Math.Acos(cosAlpha);

            }
            else
            {
                // Without the (n[j-1], n[j]) edge the angle is taken as π/3, whose cotangent is
                // about 0.577.
                cotAlpha = Math.PI / 3;
            }
            if (qELs.ContainsKey(new Line(n[j], n[nextInx], false)))
            {
                double w4 = qELs[new Line(n[j], n[nextInx], false)];
                cosBeta = (w4 * w4 + w3 * w3 - w2 * w2) / (2 * w4 * w3);
                if (cosBeta < -1)
                    cosBeta = -1;
                if (cosBeta > 1)
                    cosBeta = +1;

                cotBeta = Math.Acos(cosBeta);

            }
            else
            {
                cotBeta = Math.PI / 3;
            }

            double d2 = qELs[new Line(i, n[j], false)];

            // For example, both angles at π/3 give (0.577 + 0.577) / 2 ≈ 0.577, while two right
            // angles give nearly 0.
            double cotWeight = (1.0 / Math.Tan(cotAlpha) + 1.0 / Math.Tan(cotBeta));

            cotWeight /= 2;

            // A NaN weight, such as one from 0/0 when an edge has zero length (the clamps do not
            // catch NaN), is replaced by 1.
            if (double.IsNaN(cotWeight))
                cotWeight = 1;

            return cotWeight;
        }

        /// <summary>
        /// Count, across all MVCWeight calls, how many angles came from edge lengths (c1c) and how
        /// many from the fixed fallback (c2c).
        /// </summary>
        int c1c = 0, c2c = 0;

        /// <summary>
        /// Mean-value weight for neighbour n[j]: (tan(α/2) + tan(β/2)) / |i n[j]|. Here α is the
        /// angle at i between the edges to n[j-1] and n[j], and β the angle between the edges to
        /// n[j] and n[j+1]. The variables named tan hold the half angles.
        /// </summary>
        double MVCWeight(int i, int j, List<int> n, Dictionary<Line, double> qELs)
        {
            int prevInx = ((j - 1) + n.Count) % n.Count;
            int nextInx = ((j + 1)) % n.Count;

            double w1 = qELs[new Line(i, n[prevInx], false)];
            double w2 = qELs[new Line(i, n[j], false)];
            double w3 = qELs[new Line(i, n[nextInx], false)];

            double tanAlpha, tanBeta, cosAlpha, cosBeta;
            if (qELs.ContainsKey(new Line(n[prevInx], n[j], false)))
            {
                double w4 = qELs[new Line(n[prevInx], n[j], false)];
                cosAlpha = (w1 * w1 + w2 * w2 - w4 * w4) / (2 * w1 * w2);
                if (cosAlpha < -1)
                    cosAlpha = -1;
                if (cosAlpha > 1)
                    cosAlpha = +1;
                tanAlpha = Math.Acos(cosAlpha) / 2;
                c1c++;
            }
            else
            {
                // The fallback half angle π/6 corresponds to a full angle of π/3.
                tanAlpha = Math.PI / 6;
                c2c++;
            }
            if (qELs.ContainsKey(new Line(n[j], n[nextInx], false)))
            {
                double w4 = qELs[new Line(n[j], n[nextInx], false)];
                cosBeta = (w2 * w2 + w3 * w3 - w4 * w4) / (2 * w2 * w3);
                if (cosBeta < -1)
                    cosBeta = -1;
                if (cosBeta > 1)
                    cosBeta = +1;

                tanBeta = Math.Acos(cosBeta) / 2;
                c1c++;
            }
            else
            {
                tanBeta = Math.PI / 6;
                c2c++;
            }

            double d2 = qELs[new Line(i, n[j], false)];

            // For example, both angles π/3 with an edge length of 2 give (0.577 + 0.577) / 2 ≈
            // 0.577.
            double mvcWeight = (Math.Tan(tanAlpha) + Math.Tan(tanBeta)) / d2;

            // NaN, for instance from zero edge lengths, is replaced by 1.
            if (double.IsNaN(mvcWeight))
                mvcWeight = 1;

            return mvcWeight;


        }

        /// <summary>
        /// Checks only the first count entries, the anchors already chosen. The rest of the array
        /// is still 0, and counting those entries would wrongly exclude vertex 0.
        /// </summary>
        bool arrayContainsValue(int[] anchors, int count, int anch)
        {
            for (int i = 0; i < count; i++)
            {
                if (anchors[i] == anch)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Lays out each vertex's trajectory as x, y, z per frame: frame i occupies indices 3i to
        /// 3i+2, so frame 2 sits at 6, 7 and 8.
        /// </summary>
        void initTrajectories(TriangleMesh[] input, int meshCount, int pointCount)
        {
            this.trajectories = new double[pointCount][];
            for (int j = 0; j < pointCount; j++)
            {
                this.trajectories[j] = new double[meshCount * 3];
                for (int i = 0; i < meshCount; i++)
                {
                    TriangleMesh frame = input[i];
                    Point3D point = frame.Points[j];
                    this.trajectories[j][i * 3] = point.X;
                    this.trajectories[j][i * 3 + 1] = point.Y;
                    this.trajectories[j][i * 3 + 2] = point.Z;
                }
            }
        }

        /// <summary>
        /// Per-frame callback: the mean length over the shared edges dictionary, which the other
        /// overload fills before running this and clears afterwards.
        /// </summary>
        double getAvgEdgeLength(TriangleMesh frame, params object[] parameters)
        {
            double s = 0;

            foreach (Line line in this.edges.Keys)
            {
                Point3D p0 = frame.Points[line.V1];
                Point3D p1 = frame.Points[line.V2];
                s += (p0 - p1).Abs();
            }

            return s / this.edges.Count;
        }

        Dictionary<Line, Object> edges;

        /// <summary>
        /// Collects each triangle edge once, deduplicated by Line key, then averages the per-frame
        /// means computed in parallel. For example, frame means of 1.0 and 1.2 give 1.1.
        /// </summary>
        double getAvgEdgeLength(Triangle[] triangles, TriangleMesh[] input)
        {
            edges = new Dictionary<Line, object>();
            foreach (Triangle t in triangles)
            {
                Line line = new Line(t.V1, t.V2, false);
                if (!this.edges.ContainsKey(line))
                {
                    this.edges.Add(line, null);
                }
                line = new Line(t.V2, t.V3, false);
                if (!this.edges.ContainsKey(line))
                {
                    this.edges.Add(line, null);
                }
                line = new Line(t.V1, t.V3, false);
                if (!this.edges.ContainsKey(line))
                {
                    this.edges.Add(line, null);
                }
            }
            double avgLength = 0;

            ThreadedExecution<TriangleMesh, double> exec = new ThreadedExecution<TriangleMesh, double>(input, getAvgEdgeLength);
            {
                double[] edgeLengths = exec.Execute();

                foreach (double r in edgeLengths)
                {
                    avgLength += r;
                }
                // The edge set is released after use; the per-frame overload depends on it, so it
                // must be rebuilt before that overload runs again.
                edges = null;
                GC.Collect();

                return avgLength / input.Length;
            }


        }
    }

}
