using System;
using Bluebit.MatrixLibrary;

namespace GeoLaplace
{
    /// <summary>
    /// Finds the largest distance between any two points (the set's diameter) by pruning points
    /// with an octant split of the bounding box. Distances are kept squared and the square root is
    /// taken only in GetDistance.
    /// </summary>
    public class Distance{

        /// <summary>
        /// The 4 axes (diagonals) of a cube, given as indices of its vertices
        /// according to this scheme
        /// 
        ///        6       7
        ///        +------+
        ///       /|     /|
        ///    2 / | 3  / |
        ///     +------+  |
        ///     |  |   |  |
        ///     |  +------+
        ///     | / 4  | /5
        ///     |/     |/
        ///     +------+
        ///     0      1
        /// </summary>
        /// 
        private int[,] crossCubeIndices =
            {{0,7},{1,6},{2,5},{3,4}};
        /// <summary>
        /// The 12 axis (diagonals on the faces) of a cube, given as indices of its vertices
        ///        6----4----7
        ///       /|         /|
        ///      2 9        11|
        ///     /  |       /  3
        ///    +----5-----+   |
        ///    |  10      |   |
        ///    |   |      |   |
        ///    8   0      |   1
        ///    |  /       | / 
        ///    |/         |/
        ///    +----0-----+
        /// </summary>
        private int[,] crossFaceIndices =
            {{0,3},{0,5},{0,6},{1,2},{1,4},{1,7},{2,4},{2,7},{3,5},{3,6},{4,7},{5,6}};


        /// <summary>
        /// The 12 Edges of a cube, given as indices of its vertices
        ///        6----8----7
        ///       /|         /|
        ///      5 |        7 3
        ///     /  |       /  |
        ///    +----9-----+   |
        ///    |  10      |   |
        ///    |   |      |   |
        ///    |   |      |   |
        ///    2   0      |   1
        ///    |  /       |  / 
        ///    | 4        | 11
        ///    |/         |/
        ///    +----6-----+
        /// </summary>

        private int[,] neighbIndices =
            {{0,1},{0,2},{0,4},{1,3},{1,5},{2,3},{2,6},{3,7},{4,5},{4,6},{5,7},{6,7}};

        // Computation of the maximum euclidean distance between the points of a point set. The algorithm is based on a
        // tessalation of the bounding box of the points into 8 cubes. For each one of them, the number of points located
        // there is stored along with the farthest point and its index in the original set.

        // Results from the segmentation
        private Point3D[] p;    // Vertices
        private int[] c;        // Segmentation Count
        private int[] seg;      // Segmentation
        private double[] dst;   // Distances
        private double maxDist; // Maximum distance between points    
        private int i0, i1;     // Indices of the points where the maximum distance is found

        // Values computed in each segment of the cube          
        private double[] d;		// farthest point on each cube	
        private int[] id;		// Vertex id on each cube from the existing list

        /// <summary>
        /// Find the maximum euclidean distance among paired vertices of the segments whose indices are given in array indices
        /// </summary>
        /// <param name="indices">indices of the vertices being compared</param>
        /// <param name="count">size of the indices array. Used for efficiency.</param>
        private void DistByIndices(ref int[] indices, int count)
        {
            // Each unordered pair is compared once. Duplicate indices only yield zero distances,
            // which never raise the maximum.
            for (int i = 0; i < count; i++)
            {
                double x0, y0, z0, dx, dy, dz;

                x0 = p[indices[i]].X;
                y0 = p[indices[i]].Y;
                z0 = p[indices[i]].Z;
                for (int j = i + 1; j < count; j++)
                {
                    Point3D pt = p[indices[j]];
                    dx = x0 - pt.X;
                    dy = y0 - pt.Y;
                    dz = z0 - pt.Z;
                    double dist = dx * dx + dy * dy + dz * dz;
                    if (dist > maxDist)
                    {
                        maxDist = dist;
                        i0 = indices[i];
                        i1 = indices[j];
                    }
                }
            }
        }
        /// <summary>
        /// Find the maximum euclidean distance among paired points
        /// </summary>
        /// <param name="indices1">indices of the first set of points</param>
        /// <param name="indices2">indices of the secound set of points</param>
        /// <param name="count1">size of the indices1 array. Used for efficiency.</param>
        /// <param name="count2">size of the indices2 array. Used for efficiency.</param>
        private void DistPoints(ref int[] indices1, ref int[] indices2, int count1, int count2)
        {
            for (int i = 0; i < count1; i++)
            {
                double dx, dy, dz, dist;

                Point3D pt1 = p[indices1[i]];
                for (int j = 0; j < count2; j++)
                {
                    Point3D pt2 = p[indices2[j]];
                    dx = pt1.X - pt2.X;
                    dy = pt1.Y - pt2.Y;
                    dz = pt1.Z - pt2.Z;
                    dist = dx * dx + dy * dy + dz * dz;
                    if (dist > maxDist)
                    {
                        maxDist = dist;
                        i0 = indices1[i];
                        i1 = indices2[j];
                    }
                }
            }
        }
        /// <summary>
        /// Find the maximum euclidean distance among all tested points of all segments
        /// </summary>
        /// <param name="segIndices">indices of the segments that are being tested among</param>
        private void DistSegments(ref int[,] segIndices)
        {
            int i, j, e1, e2, count1, count2;
            int[] vertices1, vertices2;

            vertices1 = new int[p.Length];
            vertices2 = new int[p.Length];

            for (i = 0; i < segIndices.Length / 2; i++)
            {
                e1 = segIndices[i, 0];
                e2 = segIndices[i, 1];
                // Skips the pair when either segment has no remaining points.
                if (c[e1] * c[e2] > 0)
                {
                    count1 = count2 = 0;
                    for (j = 0; j < seg.Length; j++)
                    {
                        if (seg[j] == e1)
                            vertices1[count1++] = j;
                        else if (seg[j] == e2)
                            vertices2[count2++] = j;
                    }
                    // Passes c as the counts, which relies on c matching the points still marked
                    // in seg.
                    DistPoints(ref vertices1, ref vertices2, c[e1], c[e2]);
                }
            }
        }
        /// <summary>
        /// Compares the farthest point of each segment pair. Only a raised maximum triggers pruning
        /// again.
        /// </summary>
        private void LimitData(ref int[,] segArray)
        {
            int i, j, k;
            double dx, dy, dz, distance;
            double lastDistance = maxDist;

            for (i = 0; i < segArray.Length / 2; i++)
            {
                j = segArray[i, 0];
                k = segArray[i, 1];
                // A segment with no points keeps id 0, so point 0 is compared; that gives a real
                // distance and cannot overstate the maximum.
                Point3D p1 = p[id[j]];
                Point3D p2 = p[id[k]];
                dx = p1.X - p2.X;
                dy = p1.Y - p2.Y;
                dz = p1.Z - p2.Z;
                distance = dx * dx + dy * dy + dz * dz;
                if (distance > maxDist)
                {
                    maxDist = distance;
                    i0 = id[j];
                    i1 = id[k];
                }
            }
            if (maxDist > lastDistance)
                LimitSelection();
        }
        /// <summary>
        /// Drops points whose bound cannot beat the current maximum and recounts each segment.
        /// </summary>
        private void LimitSelection()
        {
            for (int i = 0; i < c.Length; i++)
                c[i] = 0;
            for (int i = 0; i < p.Length; i++)
            {
                if (seg[i] != -1)
                {
                    if (dst[i] < maxDist)
                        seg[i] = -1;
                    else
                        c[seg[i]]++;
                }
            }
        }

        public void Dist()
        {
            int i;
            double xm, ym, zm, xM, yM, zM;
            int xmIndex, ymIndex, zmIndex, xMIndex, yMIndex, zMIndex;
            double dx, dy, dz;
            double xCte, yCte, zCte;
            int[] ext = new int[6];

            // Finds the axes-extremum vertices and the division point (x,y,z) [Tanima, Mayer, Gotz]
            xmIndex = ymIndex = zmIndex = xMIndex = yMIndex = zMIndex = 0;
            // Needs at least one point; an empty set fails here.
            xm = xM = p[0].X;
            ym = yM = p[0].Y;
            zm = zM = p[0].Z;

            for (i = 0; i < 8; i++)
                c[i] = 0;

            // Finds extreme vertices in each direction, the indices
            // and the division point
            for (i = 1; i < p.Length; i++)
            {
                if (p[i].X > xM)
                {
                    xM = p[i].X;
                    xMIndex = i;
                }
                else if (p[i].X < xm)
                {
                    xm = p[i].X;
                    xmIndex = i;
                }
                if (p[i].Y > yM)
                {
                    yM = p[i].Y;
                    yMIndex = i;
                }
                else if (p[i].Y < ym)
                {
                    ym = p[i].Y;
                    ymIndex = i;
                }
                if (p[i].Z > zM)
                {
                    zM = p[i].Z;
                    zMIndex = i;
                }
                else if (p[i].Z < zm)
                {
                    zm = p[i].Z;
                    zmIndex = i;
                }
            }

            // Midpoint of the bounding box on each axis.
            xCte = xm + (xM - xm) * 0.5;
            yCte = ym + (yM - ym) * 0.5;
            zCte = zm + (zM - zm) * 0.5;

            // Finds the maximum distance Dsmallbtw[Paul Heckbert]
            ext[0] = xMIndex;
            ext[1] = xmIndex;
            ext[2] = yMIndex;
            ext[3] = ymIndex;
            ext[4] = zMIndex;
            ext[5] = zmIndex;
            // Seeds the maximum from the six axis-extreme points before pruning.
            DistByIndices(ref ext, 6);

            for (i = 0; i < 8; i++)
            {
                d[i] = 0;
                id[i] = 0;
            }

            // seg must start at zero, which GetDistance ensures by allocating it. Bits 0, 1, 2
            // mark above-centre in x, y, z, e.g. above in x and z gives segment 5.
            for (i = 0; i < p.Length; i++)
            {
                if (p[i].X > xCte)
                {
                    seg[i]++;
                    dx = p[i].X - xm;
                }
                else
                    dx = p[i].X - xM;
                if (p[i].Y > yCte)
                {
                    seg[i] += 2;
                    dy = p[i].Y - ym;
                }
                else
                    dy = p[i].Y - yM;
                if (p[i].Z > zCte)
                {
                    seg[i] += 4;
                    dz = p[i].Z - zm;
                }
                else
                    dz = p[i].Z - zM;

                // Squared distance to the farthest box corner, an upper bound on the distance to
                // any other point. A point below maxDist cannot be part of a farther pair.
                dst[i] = dx * dx + dy * dy + dz * dz;
                if (dst[i] < maxDist)
                    seg[i] = -1;
                else
                {
                    c[seg[i]]++;
                    if (d[seg[i]] < dst[i])
                    {
                        d[seg[i]] = dst[i];
                        id[seg[i]] = i;
                    }
                }
            }

            // < first iteration >
            // removing the vertices from the 4 cross cube axes

            LimitData(ref crossCubeIndices);
            // Runs after LimitData so that a maximum raised there prunes points first.
            DistSegments(ref crossCubeIndices);

            // < second iteration >
            // removing faces

            // Classifies the side width based on the boxsize
            dx = xM - xm;
            dy = yM - ym;
            dz = zM - zm;
            // dx becomes the longest box side.
            if (dx < dy) dx = dy;
            if (dx < dz) dx = dz;

            // removing using the 12 diagonals on the faces (only if it is really useful)
            if (maxDist < 2.25 * dx * dx)
            {
                // Runs only while the maximum is below 1.5 times the longest side, e.g. side 2
                // gives squared threshold 9.
                LimitData(ref crossFaceIndices);
                DistSegments(ref crossFaceIndices);
            }

            // < third iteration >
            // removing  neighbour edges - only if it is really useful

            if (maxDist < 1.25 * dx * dx)
            {
                // Threshold 1.25 in squared terms is about 1.118 times the longest side.
                LimitData(ref neighbIndices);
                DistSegments(ref neighbIndices);
            }
        }


        /// <summary>
        /// Works on a copy of the points. A single point returns 0.
        /// </summary>
        public double GetDistance(Point3D[] points)
        {
            p = new Point3D[points.Length];
            for (int i = 0; i < points.Length; i++)
                p[i] = points[i];

            c = new int[8];
            dst = new double[p.Length];
            seg = new int[p.Length];
            d = new double[8];
            id = new int[8];

            // Reset per call so each call starts from a fresh maximum and fresh segment arrays.
            maxDist = 0;
            i0 = i1 = -1;
            Dist();

            return Math.Sqrt(maxDist);
        }
    }
}
