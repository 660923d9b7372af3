/*
 * Rebuilds an animated mesh sequence from a file of PCA coefficients. An Edgebreaker decoder
 * rebuilds connectivity and fires events that restore each vertex's coefficients, either raw for
 * the first triangle or by parallelogram prediction plus residual. The coefficients are then
 * expanded into one mesh per frame.
 */
using System;
using Bluebit.MatrixLibrary;

namespace GeoLaplace
{
    class DecompressorIxrito
    {
        private double[][] trajectories;
        /// <summary>
        /// encoded[j] holds coefficient j's residuals; encodedPointer selects the current vertex's
        /// column.
        /// </summary>
        private int[][] encoded;
        private int[] encodedFirstTriangles;
        private int encodedPointer;
        private int firstTrianglePointer;
        private int baseSize;
        IQuantizer quantizer;
        TriangleMesh[] result;

        void OnNewTriangle(object sender, EventArgs args)
        {
            int left, right, current;
            TopologyEventData data = (TopologyEventData)args;
            left = data.LeftCornerVertexIndex;
            right = data.RightCornerVertexIndex;
            current = data.CornerVertexIndex;

            // Interleaved per coefficient: with baseSize 2 the order is left0, right0, current0,
            // left1, right1, current1.
            for (int j = 0; j < baseSize; j++)
            {
                int encodedVal = encodedFirstTriangles[firstTrianglePointer];
                firstTrianglePointer++;
                trajectories[left][j] = quantizer.Restore(encodedVal);

                encodedVal = encodedFirstTriangles[firstTrianglePointer];
                firstTrianglePointer++;
                trajectories[right][j] = quantizer.Restore(encodedVal);

                encodedVal = encodedFirstTriangles[firstTrianglePointer];
                firstTrianglePointer++;
                trajectories[current][j] = quantizer.Restore(encodedVal);
            }
        }

        void OnPredict(object sender, EventArgs args)
        {
            int left, right, current, opposite;
            TopologyEventData data = (TopologyEventData)args;
            left = data.LeftCornerVertexIndex;
            right = data.RightCornerVertexIndex;
            current = data.CornerVertexIndex;
            opposite = data.OpositeCornerVertexIndex;

            for (int j = 0; j < baseSize; j++)
            {
                // Left 1.0, right 2.0 and opposite 0.5 predict 2.5, and the residual is added to
                // that. All three vertices must already be decoded.
                double previousVal = trajectories[left][j] + trajectories[right][j] - trajectories[opposite][j];
                int encodedVal = encoded[j][encodedPointer];
                trajectories[current][j] = previousVal + quantizer.Restore(encodedVal);
            }

            // One column per predicted vertex, shared by all coefficients.
            encodedPointer++;
        }

        public TriangleMesh[] Result
        {
            get { return result; }
            set { result = value; }
        }

        public TriangleMesh[] Execute(string fileName)
        {
            System.IO.FileStream file = null;
            try
            {
                file = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                System.IO.BinaryReader breader = new System.IO.BinaryReader(file);

                // Fixed read order: count, step, PCA, first-triangle stream, residual streams,
                // connectivity.
                int numVertices = breader.ReadInt32();
                double step = breader.ReadDouble();
                quantizer = new UniformQuantizer(step);
                PCA pca = new PCA(file, false);
                // Basis vectors hold x, y, z per frame, so length 30 gives 10 frames.
                int frames = pca.Basis[0].Length / 3;
                baseSize = pca.Basis.Length;
                trajectories = new double[numVertices][];
                for (int i = 0; i < numVertices; i++)
                {
                    trajectories[i] = new double[baseSize];
                }

                encoded = new int[baseSize][];
                encodedPointer = 0;
                firstTrianglePointer = 0;

                encodedFirstTriangles = ArithCoder.decode(file);
                for (int j = 0; j < baseSize; j++)
                {
                    encoded[j] = ArithCoder.decode(file);
                }
                
                EdgebreakerDecompressor edgebreakerDecompressor = new EdgebreakerDecompressor();
                edgebreakerDecompressor.InputStream = file;
                edgebreakerDecompressor.firstTriangleEventHandler += new EventHandler(OnNewTriangle);
                edgebreakerDecompressor.newVectorEventHandler += new EventHandler(OnPredict);
                // Run fires the handlers, so trajectories are complete only afterwards.
                Triangle[] topology = edgebreakerDecompressor.Run();

                for (int i = 0; i < numVertices; i++)
                {
                    // Frame i later reads x, y, z at 3i, 3i+1 and 3i+2 of this expanded vector.
                    trajectories[i] = pca.Decode(trajectories[i]);
                }

                result = new TriangleMesh[frames];
                for (int i = 0; i < frames; i++)
                {
                    TriangleMesh mesh = new TriangleMesh();
                    mesh.Points = new Point3D[numVertices];
                    for (int j = 0; j < numVertices; j++)
                    {
                        mesh.Points[j] = new Point3D(trajectories[j][3 * i], trajectories[j][3 * i + 1], trajectories[j][3 * i + 2]);

                    }
                    // Every frame shares this one topology array.
                    mesh.Triangles = topology;
                    result[i] = mesh;
                }

                return result;
            }
            finally
            {
                // Runs whether decoding succeeds or throws.
                if (file != null)
                    file.Close();
            }
        }
    }
}
