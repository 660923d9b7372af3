/*
 * Gathers a mesh's vertices and triangles by index into preallocated arrays. GetMesh wraps those
 * arrays in a TriangleMesh on its first call and returns that same object afterwards.
 */
using System;
using System.Collections.Generic;

namespace GeoLaplace
{
    struct PropertyInfo
    {
        public string name;
        public Type type;

        public PropertyInfo(string name, Type type)
        {
            this.name = name;
            this.type = type;
        }
    }

    public class DataSet
    {
        int numberOfCells;
        int numberOfVertices;

        TriangleMesh mesh;
        Point3D[] verticesArray;
        Triangle[] cellArray;

        bool containsPolygons;
        bool containsVerticesNormals;


        bool containsCellsNormals;
        bool containsCellsNeighbours;

        internal List<PropertyInfo> vertexPropertyInfoList;

        /// <summary>
        /// Only typeOfCell 0 allocates the triangle array, so AddTriangle needs that value. Indices
        /// given to the Add methods must be below these counts.
        /// </summary>
        public DataSet(int numberOfVertices, int numberOfCells, int typeOfCell)
        {
            this.numberOfVertices = numberOfVertices;
            this.numberOfCells = numberOfCells;
            
            if (typeOfCell == 0)
            {
                cellArray = new Triangle[numberOfCells];
            }
            verticesArray = new Point3D[numberOfVertices];
        }

        public TriangleMesh GetMesh()
        {
            if (mesh == null)
            {
                mesh = new TriangleMesh();
                mesh.Points = verticesArray;
                mesh.Triangles = cellArray;
            }

            return mesh;
            
        }

        public void AddVertex(int index, Point3D vertex)
        {
            verticesArray[index] = vertex;
        }

        public void AddTriangle(int index, Triangle triangle)
        {
            cellArray[index] = triangle;
        }
    }
}
