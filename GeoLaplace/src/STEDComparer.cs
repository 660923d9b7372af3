/*
 * Measures how far a distorted mesh sequence departs from its original, as a spatial term and a
 * temporal term combined into one number. GetDistortion builds an edge numbering, vertex adjacency
 * and a per-vertex edge neighbourhood from the first original frame's triangles. It stores these
 * and both sequences in fields that the worker methods read. It then runs spatError per frame,
 * speedCount per point and tempError per frame from 1 on through ThreadedExecution, in that order,
 * because tempError divides by the speeds speedCount accumulates. Every frame of both sequences is
 * indexed with frame 0's vertex and edge numbering.
 */
using System;
using System.Collections.Generic;

namespace GeoLaplace
{
    public class STEDComparer
    {
        /// <summary>
        /// Acts as a constant time step added in quadrature to each normalised displacement, so
        /// every speed is at least this value and average speeds stay positive.
        /// </summary>
        double frameDistance = 0.0003;

        /// <summary>
        /// Frame distance used for speed estimation, default 0.0003.
        /// </summary>
        public double FrameDistance
        {
            get { return frameDistance; }
            set { frameDistance = value; }
        }

        /// <summary>
        /// Neighborhood parameter, default 1.
        /// </summary>
        public int Width
        {
            get { return width; }
            set { width = value; }
        }
        /// <summary>
        /// Number of adjacency rings gathered around each vertex; 0 keeps only the vertex's own
        /// incident edges.
        /// </summary>
        int width = 1;

        /// <summary>
        /// Window size for the speed estimation, default 5.
        /// </summary>
        public int SpeedWindowSize
        {
            get { return wsize; }
            set { wsize = value; }
        }
        /// <summary>
        /// Half-width of the speed window: a speed measured at frame j is added to frames max(0, j
        /// - wsize) through min(frameCount, j + wsize) - 1.
        /// </summary>
        int wsize = 5;

        /// <summary>
        /// Parameter of the frame difference error, default 9.144e-05.
        /// </summary>
        public double WeightingConstant
        {
            get { return weightingConstant; }
            set { weightingConstant = value; }
        }
        /// <summary>
        /// Scales the temporal term before it is combined with the spatial term in the final square
        /// root.
        /// </summary>
        double weightingConstant = 9.144e-05;

        #region Internal data
        Line[] edgeIncidence;
        /// <summary>
        /// Maps each distinct Line key to its edge number, assigned in order of first appearance.
        /// </summary>
        Dictionary<Line, int> edges;
        List<int>[] vertexEdgeIncidence;
        List<int>[] vertexVertexIncidence;
        /// <summary>
        /// Per vertex, the union of edge numbers incident to any vertex within width rings;
        /// spatError averages over exactly these edges.
        /// </summary>
        List<int>[] nbhoods;

        TriangleMesh[] original;
        TriangleMesh[] distorted;

        int pointCount;
        int frameCount;
        /// <summary>
        /// Reciprocal of the value Distance.GetDistance returns for the first original frame, used
        /// to normalise every displacement in every frame.
        /// </summary>
        double invMaxDiag;
        double dt;

        double[,] speeds; //avg. speeds (sum of) for each point and frame
        int[,] counts; //counts for each point and frame

        #endregion

        /// <summary>
        /// Returns the STED distortion with given parameters
        /// </summary>
        /// <param name="original">Original mesh sequence</param>
        /// <param name="distorted">Distorted mesh sequence</param>
        public double GetDistortion(TriangleMesh[] original, TriangleMesh[] distorted)
        {
            this.original = original;
            this.distorted = distorted;

            frameCount = original.Length;

            TriangleMesh origMesh = original[0];
            pointCount = origMesh.Points.Length;

            Distance d = new Distance();

            double maxDiag = d.GetDistance(origMesh.Points);
            invMaxDiag = 1.0 / maxDiag;

            Triangle[] tris = origMesh.Triangles;
            int i = 0;

            edgeIncidence = new Line[tris.Length * 3];
            edges = new Dictionary<Line, int>();
            vertexEdgeIncidence = new List<int>[pointCount];
            vertexVertexIncidence = new List<int>[pointCount];
            nbhoods = new List<int>[pointCount];
            for (int j = 0; j < vertexEdgeIncidence.Length; j++)
            {
                vertexEdgeIncidence[j] = new List<int>();
                vertexVertexIncidence[j] = new List<int>();
                nbhoods[j] = new List<int>();
            }

            int edgeNum, edgeNum2, edgeNum3;

            foreach (Triangle t in tris)
            {
                //calculate the three edges
                Line l = new Line(t.V1, t.V2, false);
                // An edge takes the next free number, edges.Count, the first time its Line key is
                // seen. When a neighbouring triangle repeats the key, the stored number is reused.
                if (!edges.ContainsKey(l))
                {
                    edgeNum = edges.Count;
                    edges.Add(l, edgeNum);
                }
                else
                    edgeNum = edges[l];

                l = new Line(t.V2, t.V3, false);
                if (!edges.ContainsKey(l))
                {
                    edgeNum2 = edges.Count;
                    edges.Add(l, edgeNum2);
                }
                else
                    edgeNum2 = edges[l];

                l = new Line(t.V3, t.V1, false);
                if (!edges.ContainsKey(l))
                {
                    edgeNum3 = edges.Count;
                    edges.Add(l, edgeNum3);
                }
                else
                    edgeNum3 = edges[l];


                //incidences
                //1
                if (!vertexEdgeIncidence[t.V1].Contains(edgeNum))
                    vertexEdgeIncidence[t.V1].Add(edgeNum);
                // The Contains checks keep each incidence list free of duplicates, because an edge
                // or neighbour is met again from every triangle that shares it.
                if (!vertexEdgeIncidence[t.V1].Contains(edgeNum3))
                    vertexEdgeIncidence[t.V1].Add(edgeNum3);

                //2
                if (!vertexEdgeIncidence[t.V2].Contains(edgeNum))
                    vertexEdgeIncidence[t.V2].Add(edgeNum);
                if (!vertexEdgeIncidence[t.V2].Contains(edgeNum2))
                    vertexEdgeIncidence[t.V2].Add(edgeNum2);

                //3
                if (!vertexEdgeIncidence[t.V3].Contains(edgeNum2))
                    vertexEdgeIncidence[t.V3].Add(edgeNum2);
                if (!vertexEdgeIncidence[t.V3].Contains(edgeNum3))
                    vertexEdgeIncidence[t.V3].Add(edgeNum3);

                //vertex vertex
                //1
                if (!vertexVertexIncidence[t.V1].Contains(t.V2))
                    vertexVertexIncidence[t.V1].Add(t.V2);
                if (!vertexVertexIncidence[t.V2].Contains(t.V1))
                    vertexVertexIncidence[t.V2].Add(t.V1);

                if (!vertexVertexIncidence[t.V1].Contains(t.V3))
                    vertexVertexIncidence[t.V1].Add(t.V3);
                if (!vertexVertexIncidence[t.V3].Contains(t.V1))
                    vertexVertexIncidence[t.V3].Add(t.V1);

                //2
                if (!vertexVertexIncidence[t.V2].Contains(t.V3))
                    vertexVertexIncidence[t.V2].Add(t.V3);
                if (!vertexVertexIncidence[t.V3].Contains(t.V2))
                    vertexVertexIncidence[t.V3].Add(t.V2);
                i++;
            }

            //determine nbhoods
            for (int j = 0; j < nbhoods.Length; j++)
            {
                List<int> vertices = new List<int>();
                vertices.Add(j);
                // Each pass adds the neighbours of every vertex gathered so far, so after width
                // passes the list holds all vertices within width edges of j. For width 0 the loop
                // never runs and only j remains.
                for (int k = 0; k < width; k++)
                {
                    List<int> newVertices = new List<int>();
                    //go thru vertex vertex adj
                    foreach (int v in vertices)
                    {
                        foreach (int v2 in vertexVertexIncidence[v])
                        {
                            newVertices.Add(v2);
                        }
                    }
                    //remove redundantly added vertices
                    foreach (int dummy in newVertices)
                    {
                        if (!vertices.Contains(dummy))
                            vertices.Add(dummy);
                    }
                }

                //now add all edge incidence for these vertices
                foreach (int vertex in vertices)
                {
                    // The neighbourhood is kept as edges, not vertices: each edge touching any
                    // gathered vertex is stored once.
                    foreach (int e in vertexEdgeIncidence[vertex])
                    {
                        if (!nbhoods[j].Contains(e))
                            nbhoods[j].Add(e);
                    }
                }
            }

            dt = frameDistance;

            //process spatial distortion in each frame	

            double spatDist = 0;


            object[] paramsD = new object[frameCount];
            for (int j = 0; j < frameCount; j++)
            {
                paramsD[j] = j;
            }

            foreach (object o in new ThreadedExecution<object, object>(paramsD, spatError).Execute())
            {
                spatDist += (double)o;
            }

            //now estimate frame speeds in each frame
            double tempDist = 0;

            // Allocated fresh on each call, so windowed sums from an earlier comparison do not
            // carry over.
            speeds = new double[frameCount, pointCount];
            counts = new int[frameCount, pointCount];

            object[] paramsC = new object[pointCount];
            for (int j = 0; j < pointCount; j++)
            {
                paramsC[j] = j;
            }

            // The loop only enumerates the results. speedCount returns null, and its real work is
            // the writes into speeds and counts, which tempError reads afterwards.
            foreach (object o in new ThreadedExecution<object, object>(paramsC, speedCount).Execute())
            {
                //nothing
            }

            //temporal distortion
            object[] paramsB = new object[frameCount - 1];
            // The temporal error starts at frame 1 because tempError compares each frame with the
            // one before it.
            for (int j = 0; j < frameCount - 1; j++)
            {
                paramsB[j] = j + 1;
            }

            foreach (object o in new ThreadedExecution<object, object>(paramsB, tempError).Execute())
            {
                tempDist += (double)o;
            }

            // The spatial sum is averaged per vertex and frame, the temporal sum per vertex and
            // frame pair. With a single frame the temporal divisor is 0, and 0.0 / 0 gives NaN.
            spatDist /= (pointCount * frameCount);
            tempDist /= (pointCount * (frameCount - 1));

            // For example, S = 0.01 and T = 50 with the default constant give sqrt(0.0001 +
            // 0.004572²) ≈ 0.0110.
            return Math.Sqrt((spatDist * spatDist) + (weightingConstant * weightingConstant * tempDist * tempDist));
        }

        /// <summary>
        /// Speeds come only from the original sequence. Each call fills column i of speeds and
        /// counts, so workers for different points write separate cells.
        /// </summary>
        private object speedCount(object point, params object[] parameters)
        {
            int i = (int)point;

            for (int j = 1; j < frameCount; j++)
            {
                //for each frame, calculate the speed as a distance traveled in normalized 3D space

                TriangleMesh meshOrigCur = original[j];
                TriangleMesh meshDistCur = distorted[j];
                TriangleMesh meshOrigPrev = original[j - 1];
                TriangleMesh meshDistPrev = distorted[j - 1];

                //speed in original mesh
                Point3D v3 = meshOrigPrev.Points[i];
                Point3D v4 = meshDistPrev.Points[i];
                Point3D v5 = meshOrigCur.Points[i];
                Point3D v6 = meshDistCur.Points[i];

                double diffx = (v3.X - v5.X) * invMaxDiag;
                double diffy = (v3.Y - v5.Y) * invMaxDiag;
                double diffz = (v3.Z - v5.Z) * invMaxDiag;

                double distanceOrig = Math.Sqrt(diffx * diffx + diffy * diffy + diffz * diffz + dt * dt);

                //the mean has to be calculated with respect to the speed windows
                int start = Math.Max(0, j - wsize);
                // With wsize 5 and frameCount 10, the speed at j = 1 goes to frames 0 to 5, and at
                // j = 8 to frames 3 to 9. With wsize at least 1, every frame from 1 on gets its
                // own speed, so counts is non-zero where tempError divides.
                int stop = Math.Min(frameCount, j + wsize);
                //fr is the frame where this speed will be added

                for (int fr = start; fr < stop; fr++)
                {
                    speeds[fr, i] += distanceOrig;
                    counts[fr, i]++;
                }


            }

            return null;
        }

        /// <summary>
        /// For frame j, sums over all points the absolute difference between distorted and original
        /// speed from frame j - 1 to j. Each difference is divided by the point's windowed average
        /// original speed at j, making it relative to how fast that point usually moves.
        /// </summary>
        private object tempError(object frame, params object[] parameters)
        {
            int j = (int)frame;
            double tempDist = 0;

            for (int i = 0; i < pointCount; i++)
            {
                //for each frame, calculate the speed as a distance traveled in normalized 3D space

                //compute the "distorted speed" - in the same manner	

                TriangleMesh meshOrigCur = original[j];
                TriangleMesh meshDistCur = distorted[j];
                TriangleMesh meshOrigPrev = original[j - 1];
                TriangleMesh meshDistPrev = distorted[j - 1];

                Point3D v3 = meshOrigPrev.Points[i];
                Point3D v4 = meshDistPrev.Points[i];
                Point3D v5 = meshOrigCur.Points[i];
                Point3D v6 = meshDistCur.Points[i];

                double diffx = (v3.X - v5.X) * invMaxDiag;
                double diffy = (v3.Y - v5.Y) * invMaxDiag;
                double diffz = (v3.Z - v5.Z) * invMaxDiag;

                double distanceOrig = Math.Sqrt(diffx * diffx + diffy * diffy + diffz * diffz + dt * dt);

                diffx = (v4.X - v6.X) * invMaxDiag;
                diffy = (v4.Y - v6.Y) * invMaxDiag;
                diffz = (v4.Z - v6.Z) * invMaxDiag;

                // The distorted speed uses the same dt term, so identical motion gives a
                // difference of exactly 0.
                double distanceTrans = Math.Sqrt(diffx * diffx + diffy * diffy + diffz * diffz + dt * dt);

                double diff = distanceTrans - distanceOrig;

                double avgspd = speeds[j, i] / counts[j, i];

                tempDist += Math.Abs(diff / avgspd);
            }

            return tempDist;
        }

        private object spatError(object frame, params object[] parameters)
        {
            int i = (int)frame;

            double spatDist = 0;

            double[] elementLength;
            double[] elementError = new double[edges.Count];

            // Here elementLength receives the relative length change of each edge, and
            // elementError the original edge length, which serves as its weight.
            elementLength = edgeDifferences(edges, 0, i, elementError);

            for (int j = 0; j < pointCount; j++)
            {

                //neighborhood average
                double avg = 0;
                double weights = 0;
                int cnt = 0;
                foreach (int e in nbhoods[j])
                {
                    avg += elementLength[e] * elementError[e];
                    weights += elementError[e];
                    cnt++;
                }

                // This is the length-weighted mean of the relative changes. If every edge in the
                // neighbourhood has zero original length, the weights are 0 and mean is NaN. The
                // vertex is then skipped but still counted in GetDistortion's divisor.
                double mean = avg / weights;

                if (double.IsNaN(mean))
                    continue;

                //calculate nbh variance
                avg = 0;
                // Weighted variance around the mean: changes 0.1 and -0.1 on edges of length 1 and
                // 3 give mean -0.05, variance (0.15²·1 + 0.05²·3)/4 = 0.0075, and a contribution
                // of about 0.0866.
                foreach (int e in nbhoods[j])
                {
                    // Edges with zero weight would add nothing to the sum anyway.
                    if (elementError[e] <= double.Epsilon)
                        continue;

                    double tmp = (elementLength[e] - mean);
                    avg += tmp * tmp * elementError[e];
                }

                double res = Math.Sqrt(avg / weights);

                spatDist += res;
            }

            return spatDist;
        }

        /// <summary>
        /// Returns (l1 - l2) / l1 per edge, with l1 the original and l2 the distorted length in
        /// frame f, and writes l1 into els. The position i is used as the edge number, which relies
        /// on Keys enumerating in the order numbers were assigned.
        /// </summary>
        private double[] edgeDifferences(Dictionary<Line, int> edges, double zeroLengthPenalty, int f, double[] els)
        {
            double[] res = new double[edges.Count];

            TriangleMesh orig = original[f];
            TriangleMesh dist = distorted[f];

            int i = 0;
            foreach (Line l in edges.Keys)
            {
                Point3D e1 = orig.Points[l.V2] - orig.Points[l.V1];
                Point3D e2 = dist.Points[l.V2] - dist.Points[l.V1];

                double l1 = e1.Abs();
                double l2 = e2.Abs();

                els[i] = l1;

                double ret = (l1 - l2) / l1;
                // A zero original length makes the division non-finite, so the result is replaced
                // by zeroLengthPenalty, which spatError passes as 0.
                if (l1 == 0)
                    ret = zeroLengthPenalty;

                res[i] = ret;
                i++;

            }

            return res;
        }
    }
}
