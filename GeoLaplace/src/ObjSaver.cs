using System.Globalization;
using System.IO;

namespace GeoLaplace
{
    /// <summary>
    /// Writes a triangle mesh to an OBJ file as "v x y z" and "f a b c" lines (1-based).
    /// </summary>
    public class ObjSaver
    {
        /// <summary>
        /// Path of the file Execute writes; an existing file is overwritten.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Saves the mesh's points and faces to FileName.
        /// </summary>
        public void Execute(TriangleMesh mesh)
        {
            using (StreamWriter writer = new StreamWriter(FileName))
            {
                Point3D[] points = mesh.Points;
                for (int i = 0; i < points.Length; i++)
                {
                    writer.WriteLine("v " + Format(points[i].X) + " " + Format(points[i].Y) + " " + Format(points[i].Z));
                }

                Triangle[] triangles = mesh.Triangles;
                for (int i = 0; i < triangles.Length; i++)
                {
                    Triangle t = triangles[i];
                    writer.WriteLine("f " + (t.V1 + 1).ToString(CultureInfo.InvariantCulture)
                        + " " + (t.V2 + 1).ToString(CultureInfo.InvariantCulture)
                        + " " + (t.V3 + 1).ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Round-trip text of a coordinate. On 64-bit .NET Framework "R" can lose the last bit,
        /// so "G17" is used when the "R" text does not parse back to the same value.
        /// </summary>
        private static string Format(double value)
        {
            string text = value.ToString("R", CultureInfo.InvariantCulture);
            if (double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture).Equals(value))
                return text;
            return value.ToString("G17", CultureInfo.InvariantCulture);
        }
    }
}
