using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GeoLaplace
{
    /// <summary>
    /// Reads a triangle mesh from an OBJ file and prepares it for the encoder. Only "v" and "f"
    /// lines are used; every file goes through the same clean-up, so frames of one sequence keep
    /// the same vertex count.
    /// </summary>
    public class ObjLoader
    {
        /// <summary>
        /// How many files this loader has read; the unused-vertex warning is printed only for the
        /// first one.
        /// </summary>
        private int filesRead;

        /// <summary>
        /// Loads the file and returns the cleaned mesh, each component starting with a face the
        /// Edgebreaker coder can start from.
        /// </summary>
        public TriangleMesh Execute(string fileName)
        {
            int fileIndex = filesRead;
            filesRead++;

            // The lines are read once; the v and f lines are counted first because DataSet needs
            // both sizes up front.
            List<string[]> vertexLines = new List<string[]>();
            List<string[]> faceLines = new List<string[]>();
            List<int> faceLineNumbers = new List<int>();

            string[] lines = File.ReadAllLines(fileName);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] tokens = lines[i].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 0)
                    continue;

                if (tokens[0] == "v")
                {
                    vertexLines.Add(tokens);
                }
                else if (tokens[0] == "f")
                {
                    faceLines.Add(tokens);
                    faceLineNumbers.Add(i + 1);
                }
            }

            DataSet dataSet = new DataSet(vertexLines.Count, faceLines.Count, 0);

            for (int i = 0; i < vertexLines.Count; i++)
            {
                string[] tokens = vertexLines[i];
                if (tokens.Length < 4)
                    throw new FormatException("Vertex " + (i + 1) + " in " + fileName + " has fewer than three coordinates.");

                double x = double.Parse(tokens[1], NumberStyles.Float, CultureInfo.InvariantCulture);
                double y = double.Parse(tokens[2], NumberStyles.Float, CultureInfo.InvariantCulture);
                double z = double.Parse(tokens[3], NumberStyles.Float, CultureInfo.InvariantCulture);
                dataSet.AddVertex(i, new Point3D(x, y, z));
            }

            for (int i = 0; i < faceLines.Count; i++)
            {
                string[] tokens = faceLines[i];
                if (tokens.Length != 4)
                    throw new FormatException("Line " + faceLineNumbers[i] + " in " + fileName + " is not a triangle.");

                int a = ParseVertexIndex(tokens[1], vertexLines.Count, fileName, faceLineNumbers[i]);
                int b = ParseVertexIndex(tokens[2], vertexLines.Count, fileName, faceLineNumbers[i]);
                int c = ParseVertexIndex(tokens[3], vertexLines.Count, fileName, faceLineNumbers[i]);
                dataSet.AddTriangle(i, new Triangle(a, b, c));
            }

            TriangleMesh mesh = dataSet.GetMesh();

            // Duplicates go first: a copied face would otherwise count as extra faces on its
            // edges and be split off as a complex edge instead of dropped.
            mesh.RemoveDuplicateTriangles();
            mesh.RemoveComplexEdges();
            // A vertex in no face is dropped before the corner table is built.
            mesh.removeUnusedVertices(fileIndex);
            // RemoveComplexVertices builds the table only when none exists, so it is built here
            // from the final faces and points.
            mesh.initCornerTable();
            mesh.RemoveComplexVertices();
            // Splitting fans renames vertices in faces and appends points, so the table is stale.
            mesh.initCornerTable();
            mesh.swapComponentFirstTriangles();

            return mesh;
        }

        /// <summary>
        /// Returns the 0-based vertex index of a face entry such as "7", "7/2", "7//3" or "7/2/3".
        /// </summary>
        private static int ParseVertexIndex(string token, int vertexCount, string fileName, int lineNumber)
        {
            int slash = token.IndexOf('/');
            string number = slash >= 0 ? token.Substring(0, slash) : token;

            int index = int.Parse(number, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (index < 1 || index > vertexCount)
                throw new FormatException("Line " + lineNumber + " in " + fileName + " refers to vertex " + index + " of " + vertexCount + ".");

            return index - 1;
        }
    }
}
