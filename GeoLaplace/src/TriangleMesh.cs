/*
 * Holds an indexed triangle mesh and a corner table built from it, and offers repairs that remove
 * repeated triangles, split edges used by three or more triangles, split vertices whose faces form
 * several separate fans, drop unreferenced vertices, reorder triangles per component and snap
 * coordinates. Corners are numbered 3·t+k for triangle t, and initCornerTable fills opposite and
 * incidentCorner, which VV, VF and isOnBorder walk to circle a vertex. The repair methods edit the
 * points and triangles arrays in place and leave the corner table as it was. After any of them the
 * table must be rebuilt before fan queries can be relied on. RemoveComplexVertices and
 * swapComponentFirstTriangles build the table themselves only when it has never been built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Bluebit.MatrixLibrary;

namespace GeoLaplace
{
    public class TriangleMesh
    {
        
        /// <summary>
        /// Vertex positions; triangles refer to them by index into this array, and the repair
        /// methods append to or compact it.
        /// </summary>
        private Point3D[] points;
        public Point3D[] Points {
            get { return points; }
            set { points = value; }
        }
        private Triangle[] triangles;
        /// <summary>
        /// Assigning either array through its setter leaves opposite and incidentCorner untouched,
        /// so initCornerTable must run again before any fan query.
        /// </summary>
        public Triangle[] Triangles
        {
            get { return triangles; }
            set { triangles = value; }
        }

        /// <summary>
        /// For each corner 3·t+k, the corner of the neighbouring triangle lying across the edge
        /// that faces it, or -1 when that edge has no partner; the relation is kept symmetric.
        /// </summary>
        private int[] opposite;
        /// <summary>
        /// One corner per vertex, whichever was written last by initCornerTable; a vertex in no
        /// triangle keeps the default 0, so a walk from it would start in triangle 0, which is why
        /// RemoveComplexVertices skips such vertices.
        /// </summary>
        private int[] incidentCorner;

        /// <summary>
        /// Reports only the array sizes on CRLF-terminated lines, skipping any array that is null.
        /// </summary>
        public override string ToString()
        {
            String s = this.GetType().FullName + ":\r\n";
            if (points != null) s += "points: " + points.Length + "\r\n";
            if (triangles != null) s += "triangles: " + triangles.Length + "\r\n";
            return s;
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public TriangleMesh()
        {
        }

        /// <summary>
        /// Next corner within the same triangle, cycling 3t, 3t+1, 3t+2, back to 3t; e.g. n(5) = 3.
        /// </summary>
        private int n(int c)
        {
            return (c % 3 == 2) ? c - 2 : c + 1;
        }

        /// <summary>
        /// Previous corner within the same triangle, the inverse of n; e.g. p(3) = 5.
        /// </summary>
        private int p(int c)
        {
            return (c % 3 == 0) ? c + 2 : c - 1;
        }

        /// <summary>
        /// Vertex at corner c: offset 0 is V3, offset 1 is V1, offset 2 is V2, so each corner faces
        /// the edge between the other two vertices, matching how initCornerTable pairs edges with
        /// corners.
        /// </summary>
        private int v(int c)
        {
            int t = c / 3;
            switch (c % 3)
            {
                case 0:
                    return triangles[t].V3; // == v(n(c))
                case 1:
                    return triangles[t].V1; // == v(n(n(c)))
                case 2:
                    return triangles[t].V2; // == v(p(c))
            }
            // Reached only when c is negative and not a multiple of 3, since the C# remainder is
            // then negative.
            return -1;
        }

        /// <summary>
        /// Collects the vertices joined to vertex by an edge by walking its fan of triangles
        /// through opposite, starting at incidentCorner[vertex]; a built corner table is required.
        /// </summary>
        public int[] VV(int vertex)
        {
            List<int> VVvertices = new List<int>();

            // Find a corner at vertex
            int start = incidentCorner[vertex];
            // Seeds the list with one of the starting triangle's two other vertices; the other one
            // is added only if the first sweep runs into an open edge.
            VVvertices.Add(v(p(start)));

            // Search CCW
            int c = opposite[n(start)];
            // Each step crosses into the next triangle of the fan and records the vertex at its
            // far corner; -1 means the sweep has reached an open edge.
            while (c != -1)
            {
                // Landing on p(start) means the sweep came back around to the starting triangle,
                // so the fan is closed and every neighbour has been recorded.
                if (n(c) == start) break; // stop if full loop
                VVvertices.Add(v(c));
                c = opposite[p(c)];
            }

            // Search CW if we haven't closed the loop
            if (c == -1)
            {
                // Open fan: the starting triangle's other vertex is added here, then the walk
                // restarts from start in the opposite direction until the second open edge.
                VVvertices.Add(v(n(start)));
                c = opposite[p(start)];
                while (c != -1)
                {
                    if (p(c) == start) break;
                    VVvertices.Add(v(c));
                    c = opposite[n(c)];
                }
             }

            return VVvertices.ToArray<int>();
        }

        /// <summary>
        /// Same fan walk as VV but records triangle indices (corner / 3); RemoveComplexVertices
        /// compares the length of this result against the real incident count to detect extra fans.
        /// </summary>
        public int[] VF(int vertex)
        {
            List<int> VFtriangles = new List<int>();

            // find a corner at vertex
            int start = incidentCorner[vertex];
            VFtriangles.Add(start / 3);

            // search CCW
            int c = opposite[n(start)];
            while (c != -1)
            {
                if (n(c) == start) break; // stop iff full loop
                VFtriangles.Add(c / 3);
                c = opposite[p(c)];
            }

            // search CW if we have not closed the loop
            if (c == -1)
            {
                c = opposite[p(start)];
                while (c != -1)
                {
                    if (p(c) == start) break;
                    VFtriangles.Add(c / 3);
                    c = opposite[n(c)];
                }
            }

            return VFtriangles.ToArray<int>();
        }

        /// <summary>
        /// Walks the fan that contains initCorner rather than the one at incidentCorner, so a
        /// vertex with several separate fans can have each of them reached from a corner the caller
        /// picks, as resolveComplexVertex does.
        /// </summary>
        public int[] VF(int vertex, int initCorner)
        {
            List<int> VFtriangles = new List<int>();

            VFtriangles.Add(initCorner / 3);

            // search CCW
            int c = opposite[n(initCorner)];
            while (c != -1)
            {
                if (n(c) == initCorner) break; // stop iff full loop
                VFtriangles.Add(c / 3);
                c = opposite[p(c)];
            }

            // search CW if we have not closed the loop
            if (c == -1)
            {
                c = opposite[p(initCorner)];
                while (c != -1)
                {
                    if (p(c) == initCorner) break;
                    VFtriangles.Add(c / 3);
                    c = opposite[n(c)];
                }
            }

            return VFtriangles.ToArray<int>();
        }

        /// <summary>
        /// Finds if the vertex is on the border or not
        /// </summary>
        /// <param name="vertex">index of the vertex</param>
        /// <returns></returns>
        public bool isOnBorder(int vertex)
        {
            // find a corner at vertex
            int start = incidentCorner[vertex];

            // search CCW
            int c = opposite[n(start)];
            // A single sweep suffices: around a vertex with an open fan, walking in either
            // direction ends at -1, while a closed fan brings c back to p(start) first.
            while (c != -1)
            {
                if (n(c) == start) break; // stop iff full loop
                c = opposite[p(c)];
            }

            // if not closed the loop
            return c == -1;
        }

        /// <summary>
        /// Initializes the TriangleMesh's corner table.
        /// </summary>
        public void initCornerTable()
        {
            // Maps an edge key to the corner facing it; each triangle files its edge under the
            // reversed direction, so a neighbour running along the shared edge the other way finds
            // its partner.
            Dictionary<Edge, int> dictionary = new Dictionary<Edge, int>();
            opposite = new int[triangles.Length*3];
            // Every corner starts unpaired; corners still at -1 afterwards face open border edges.
            for (int o = 0; o < opposite.Length; o++) opposite[o] = -1;

            incidentCorner = new int[points.Length];

            for (int i = 0; i < triangles.Length; ++i)
            {
                Triangle t = triangles[i];
                // Edge V1 to V2 faces corner 3i, which v() places at V3; the next two edges follow
                // the same pattern with corners 3i+1 at V1 and 3i+2 at V2.
                Edge e = new Edge(t.V1, t.V2);

                int cornerIndex = 3 * i;
                e = processEdge(dictionary, e, cornerIndex);
                // Later triangles overwrite earlier entries, so each referenced vertex ends with a
                // corner from the last triangle that contains it.
                incidentCorner[t.V3] = cornerIndex;
                
                e = new Edge(t.V2, t.V3);
                cornerIndex = 3 * i + 1;
                e = processEdge(dictionary, e, cornerIndex);
                incidentCorner[t.V1] = cornerIndex;

                e = new Edge(t.V3, t.V1);
                cornerIndex = 3 * i + 2;

                e = processEdge(dictionary, e, cornerIndex);
                incidentCorner[t.V2] = cornerIndex;
            }
        }

        /// <summary>
        /// Pairs cornerIndex with a waiting corner whose triangle ran along the same edge in the
        /// opposite direction, or else files cornerIndex under the reversed edge for a later
        /// triangle to find.
        /// </summary>
        private Edge processEdge(Dictionary<Edge, int> dictionary, Edge e, int cornerIndex)
        {
            if (dictionary.ContainsKey(e))
            {
                int o = dictionary[e];
                // Links both corners to each other, keeping opposite symmetric.
                opposite[cornerIndex] = o;
                opposite[o] = cornerIndex;
            }
            else
            {
                // If the reversed key is already filed, an earlier triangle ran along this edge in
                // the same direction, so the input is rejected with an exception.
                Edge opo = new Edge(e.v2, e.v1);
                if (dictionary.ContainsKey(opo))
                    throw new Exception("Non-manifold mesh at the input.");
                dictionary.Add(opo, cornerIndex);
            }
            return e;
        }
        /// <summary>
        /// Remove duplicate triangles from the mesh.
        /// </summary>
        public void RemoveDuplicateTriangles()
        {
            // The first map keeps the first triangle index seen for each vertex set; the second
            // collects every index of a set that occurs more than once.
            Dictionary<UnorientedTriangle, int> orientedDictionary = new Dictionary<UnorientedTriangle, int>();
            Dictionary<UnorientedTriangle, List<int>> unorientedDictionary = new Dictionary<UnorientedTriangle, List<int>>();
            
            // fill the dictionaries
            for (int i = 0; i < triangles.Length; ++i)
            {
                Triangle t = triangles[i];
                UnorientedTriangle ut = new UnorientedTriangle(t.V1, t.V2, t.V3);
                if (orientedDictionary.ContainsKey(ut))
                {
                    if (unorientedDictionary.ContainsKey(ut))
                    {
                        // add value to the duplicate list
                        unorientedDictionary[ut].Add(i);
                    }
                    else
                    {
                        // create and populate the duplicate list
                        unorientedDictionary.Add(ut, new List<int>());
                        // A new duplicate list holds the current index first and the earlier one
                        // second, with later copies appended after; this order decides ties below.
                        unorientedDictionary[ut].Add(i);
                        unorientedDictionary[ut].Add(orientedDictionary[ut]);
                    }
                }
                else
                {
                    orientedDictionary.Add(ut, i);
                }
            }

            // No repeated vertex sets, so the triangle array is left unchanged.
            if (unorientedDictionary.Count <= 0) return;

            // unwanted triangles
            List<int> ignoredTriangles = new List<int>();


            // for each set of duplicates:
            foreach (UnorientedTriangle ut in unorientedDictionary.Keys)
            {
                // get the list
                List<int> ignoredIndices = unorientedDictionary[ut];

                // ... prepare the edges
                Line[] lines = new Line[ignoredIndices.Count * 3];
                // Each copy contributes its three edges reversed, as a consistently oriented
                // neighbour would run along them; lines[3j] to lines[3j+2] belong to copy j, hence
                // k / 3 below.
                for (int j = 0; j < ignoredIndices.Count; j++)
                {
                    lines[3 * j] = new Line(triangles[ignoredIndices[j]].V2, triangles[ignoredIndices[j]].V1);
                    lines[3 * j + 1] = new Line(triangles[ignoredIndices[j]].V3, triangles[ignoredIndices[j]].V2);
                    lines[3 * j + 2] = new Line(triangles[ignoredIndices[j]].V1, triangles[ignoredIndices[j]].V3);
                }

                // ... find neighbouring triangles for each edge
                int[] neighboursIndices = new int[ignoredIndices.Count];
                // Every triangle outside the set is compared edge by edge, and each match adds one
                // to the count of the copy owning that edge.
                for (int j = 0; j < triangles.Length; j++)
                    if (!ignoredIndices.Contains(j))
                    {
                        Triangle t = triangles[j];
                        // ... for each side
                        Line L = new Line(t.V1, t.V2);
                        for (int k = 0; k < lines.Length; k++)
                            if (lines[k].Equals(L)) neighboursIndices[k / 3]++;
                        L = new Line(t.V2, t.V3);
                        for (int k = 0; k < lines.Length; k++)
                            if (lines[k].Equals(L)) neighboursIndices[k / 3]++;
                        L = new Line(t.V3, t.V1);
                        for (int k = 0; k < lines.Length; k++)
                            if (lines[k].Equals(L)) neighboursIndices[k / 3]++;
                    }

                // ... find the triangle with the greatest number of neighbours
                int maxNeighbours = 0;
                int maxNeighbourTriangleIndex = -1;
                // Because of >=, the last copy with the highest count wins, and one copy is kept
                // even when all counts are 0. Example: list [5, 2] with counts [3, 3] keeps
                // triangle 2 and drops 5.
                for (int j = 0; j < ignoredIndices.Count; j++)
                    if (neighboursIndices[j] >= maxNeighbours)
                    {
                        maxNeighbours = neighboursIndices[j];
                        maxNeighbourTriangleIndex = j;
                    }

                // Every other copy in the set is queued for removal.
                for (int j = 0; j < ignoredIndices.Count; j++)
                    if (j != maxNeighbourTriangleIndex)
                        ignoredTriangles.Add(ignoredIndices[j]);
            }

            // remove the triangles marked
            Triangle[] newTriangles = new Triangle[triangles.Length - ignoredTriangles.Count];
            // Surviving triangles keep their relative order; each index is checked against the
            // removal list with List.Contains.
            for (int i = 0, j = 0; i < triangles.Length; i++)
                if (!ignoredTriangles.Contains(i))
                    newTriangles[j++] = triangles[i];
            // Triangle indices shift here, so a corner table built earlier no longer matches the
            // array.
            triangles = newTriangles;
        }
        /// <summary>
        /// Removes complex edges (edges incident to more than 2 triangles).
        /// </summary>
        public void RemoveComplexEdges()
        {
            // Lists, for every edge, the triangles that use it in ascending triangle order; the
            // first two in each list keep their vertices.
            Dictionary<Line, List<int>> dictionary = new Dictionary<Line, List<int>>();

            // ok, initialize the edge dictionary
            for (int i = 0; i < triangles.Length; ++i)
            {
                Triangle t = triangles[i];

                Line L = new Line(t.V1, t.V2, false);
                if (dictionary.ContainsKey(L))
                    dictionary[L].Add(i);
                else dictionary.Add(L, new List<int>(new int[] { i }));

                L = new Line(t.V2, t.V3, false);
                if (dictionary.ContainsKey(L))
                    dictionary[L].Add(i);
                else dictionary.Add(L, new List<int>(new int[] { i }));

                L = new Line(t.V3, t.V1, false);
                if (dictionary.ContainsKey(L))
                    dictionary[L].Add(i);
                else dictionary.Add(L, new List<int>(new int[] { i }));
            }

            List<Point3D> additionalPoints = new List<Point3D>();
            // Next free vertex index, advanced as copies are queued so that n - 2 and n - 1 always
            // name the newest pair.
            int n = points.Length;

            // search for complex edges
            foreach(Line L in dictionary.Keys)
                if (dictionary[L].Count >= 3)
                {
                    Point3D p1 = points[L.V1];
                    Point3D p2 = points[L.V2];

                    // start from the third triangle
                    for (int ti=2;ti<dictionary[L].Count;ti++)
                    {
                        // every second extra triangle gets a new pair of vertices
                        if(ti%2 == 0)
                        {
                            // Triangles past the first two are detached in pairs: positions 2 and
                            // 3 share one new copy of the edge's endpoints, 4 and 5 the next.
                            // Example: an edge used by 5 triangles keeps two, moves two onto new
                            // pair A and the fifth onto new pair B.
                            additionalPoints.Add(p1);
                            additionalPoints.Add(p2);
                            n += 2;
                        }
                        int tid = dictionary[L][ti];
                        Triangle T = triangles[tid];
                        // Only the edge's two endpoints are redirected; n - 2 and n - 1 exceed
                        // every old index, so the later tests against L.V2 cannot match a value
                        // just written.
                        if (T.V1 == L.V1) T.V1 = n - 2;
                        if (T.V2 == L.V1) T.V2 = n - 2;
                        if (T.V3 == L.V1) T.V3 = n - 2;
                        if (T.V1 == L.V2) T.V1 = n - 1;
                        if (T.V2 == L.V2) T.V2 = n - 1;
                        if (T.V3 == L.V2) T.V3 = n - 1;
                        // The edited triangle is stored back into the array.
                        triangles[tid] = T;
                    }
                }

            // clone old mesh data, append new vertices
            if (additionalPoints.Count > 0)
            {
                // New points follow the old ones in queue order, matching the indices handed out
                // above.
                Point3D[] newPoints = new Point3D[points.Length + additionalPoints.Count];
                for (int i = 0; i < points.Length; i++)
                    newPoints[i] = points[i];
                for (int i = 0; i < additionalPoints.Count; i++)
                    newPoints[points.Length + i] = additionalPoints[i];
                points = newPoints;
            }
        }


        /// <summary>
        /// Removes complex vertices (vertices with more than 1 wedges).
        /// </summary>
        public void RemoveComplexVertices()
        {
            // find all the incident triangles (vertex links via triangles) for each vertex
            List<int>[] incident = new List<int>[points.Length];

            // Lists every triangle that uses each vertex; this is the count VF is measured
            // against.
            for (int i = 0; i < points.Length; i++)
                incident[i] = new List<int>();

            for (int i = 0; i < triangles.Length; ++i)
            {
                Triangle t = triangles[i];
                incident[t.V1].Add(i);
                incident[t.V2].Add(i);
                incident[t.V3].Add(i);
            }

            // Builds the corner table only if it was never built; a table built before earlier
            // edits is reused as it stands.
            if (opposite == null) initCornerTable();

            List<Point3D> additionalPoints = new List<Point3D>();

            for (int v = 0; v < points.Length; v++)
            {
                // A vertex in no face has no fan to walk.
                if (incident[v].Count == 0) continue;
                // VF(v) reaches only the fan through incidentCorner[v]; fewer triangles than
                // incident[v] means v belongs to several separate fans.
                int[] foundNeighbours = VF(v);
                if (foundNeighbours.Length != incident[v].Count)
                {
                    // New vertex indices continue after the old points and the copies already
                    // queued, so they line up with where the copies are appended below.
                    additionalPoints.AddRange(resolveComplexVertex(v, incident[v], foundNeighbours, points.Length + additionalPoints.Count));
                }
            }

            // clone old mesh data, append new vertices
            if (additionalPoints.Count > 0)
            {
                Point3D[] newPoints = new Point3D[points.Length + additionalPoints.Count];
                for (int i = 0; i < points.Length; i++)
                    newPoints[i] = points[i];
                for (int i = 0; i < additionalPoints.Count; i++)
                    newPoints[points.Length + i] = additionalPoints[i];
                points = newPoints;
            }
        }

        /// <summary>
        /// Makes every a geometry component's first faces a well oriented one (if 
        /// it can be determined).
        /// </summary>
        public void swapComponentFirstTriangles()
        {
            // Needs opposite for both the component search and isGoodStart.
            if (opposite == null) initCornerTable();

            int compCount;
            // triComp[t] is the component of triangle t; components are numbered from 0 in order
            // of their lowest triangle index.
            int[] triComp = getTriangleComponent(out compCount);

            int[] firsts = new int[compCount];
            int[] goodFirsts = new int[compCount];

            for (int i = 0; i < compCount; i++)
            {
                firsts[i] = -1;
                goodFirsts[i] = -1;
            }

            // find a "good" first triangle in each component
            for (int i = 0; i < triangles.Length; i++)
            {
                // Scanning in ascending order makes firsts the lowest index in each component and
                // goodFirsts the lowest one passing isGoodStart.
                if (firsts[triComp[i]] == -1)
                    firsts[triComp[i]] = i;

                if (goodFirsts[triComp[i]] == -1)
                    if (isGoodStart(i))
                        goodFirsts[triComp[i]] = i;
            }

            for (int i = 0; i < compCount; i++)
            {
                // Every component has at least one triangle, so firsts is always set; a component
                // with no triangle passing isGoodStart raises an exception.
                if (firsts[i] == -1) throw new Exception("Component start not found");
                if (goodFirsts[i] == -1) throw new Exception("Good component start not found");

                // Swapping moves a good triangle into the component's lowest slot; the corner
                // indices of both triangles change, so the existing corner table no longer matches
                // until initCornerTable runs again.
                if (firsts[i] != goodFirsts[i])
                {
                    Triangle t = triangles[firsts[i]];
                    triangles[firsts[i]] = triangles[goodFirsts[i]];
                    triangles[goodFirsts[i]] = t;
                }
            }
        }
        /// <summary>
        /// Accepts triangles with two or three open sides outright; otherwise the answer depends on
        /// how many of its vertices lie on a border.
        /// </summary>
        private bool isGoodStart(int i)
        {
            int zeroCount = 0;
            if (opposite[3 * i] == -1) zeroCount++;
            if (opposite[3 * i + 1] == -1) zeroCount++;
            if (opposite[3 * i + 2] == -1) zeroCount++;

            // i is a good start if it has 3 free sides
            if (zeroCount == 3) return true;
            // or 2 free sides
            if (zeroCount == 2) return true;

            // isOnBorder walks each vertex's fan, so this relies on a corner table matching the
            // current triangles.
            int bordCount = 0;
            if (isOnBorder(triangles[i].V1)) bordCount++;
            if (isOnBorder(triangles[i].V2)) bordCount++;
            if (isOnBorder(triangles[i].V3)) bordCount++;

            // Zero or two border vertices pass, one or three fail. Example: a triangle with no
            // open side and no border vertex passes, but touching a border at one vertex fails;
            // one open side already gives two border vertices, failing only if the third is on a
            // border too.
            if (bordCount == 0) return true;
            if (bordCount == 2) return true;
            return false;
        }

        /// <summary>
        /// Labels triangles by connected component, where two triangles connect when their corners
        /// are paired in opposite; compCount receives the number of components.
        /// </summary>
        private int[] getTriangleComponent(out int compCount)
        {
            bool[] ready = new bool[triangles.Length];
            int[] triCom = new int[triangles.Length];

            // ind counts labelled triangles and ends the outer loop once all are labelled.
            int ind = 0;
            int currCompInd = 0;
            while (ind < triangles.Length)
            {
                // find first not yet traversed triangle
                int firstSubmissiveTriangle = 0; 
                while (ready[firstSubmissiveTriangle]) firstSubmissiveTriangle++;

                // Depth-first flood fill with an explicit stack of corners; the seed pushes the
                // corners across all three of its sides.
                List<int> toProc = new List<int>();
                toProc.Add(opposite[firstSubmissiveTriangle * 3]);
                toProc.Add(opposite[firstSubmissiveTriangle * 3 + 1]);
                toProc.Add(opposite[firstSubmissiveTriangle * 3 + 2]);
                triCom[firstSubmissiveTriangle] = currCompInd;
                ready[firstSubmissiveTriangle] = true;
                ind++;
                while (toProc.Count > 0)
                {
                    int corInd = toProc[toProc.Count - 1];
                    toProc.RemoveAt(toProc.Count - 1);
                    // -1 marks an open side, and a triangle already labelled is not expanded
                    // again.
                    if (corInd == -1) continue;
                    int tri = corInd / 3;
                    if (ready[tri]) continue;
                    ready[tri] = true;
                    ind++;
                    triCom[tri] = currCompInd;
                    // A corner reached from a neighbour only needs its other two sides pushed,
                    // since the side it was entered through leads back.
                    toProc.Add(opposite[n(corInd)]); //left neighbour
                    toProc.Add(opposite[p(corInd)]); //right neighbour
                }
                currCompInd++;
            }

            compCount = currCompInd;
            return triCom;
        }

        /// <summary>
        /// Splits vertex v into one vertex per extra fan: the fan found by VF(v) keeps v, each
        /// further fan gets its own index starting at freeIndex, and the returned array holds one
        /// copy of v's position per new index, in that order.
        /// </summary>
        private Point3D[] resolveComplexVertex(int v, List<int> incidentTriangles, int[] fndNbs, int freeIndex)
        {
            // inc counts incident triangles already assigned to a fan; resMarks flags them by
            // their position in incidentTriangles.
            int inc = fndNbs.Length;
            
            bool[] resMarks = new bool[incidentTriangles.Count];
            for (int i = 0; i < fndNbs.Length; i++)
                resMarks[incidentTriangles.IndexOf(fndNbs[i])] = true;

            int divCount = 0;
            while (inc < incidentTriangles.Count)
            {
                // Takes the first incident triangle not yet assigned and starts the next fan from
                // it.
                int nonResTri = 0;
                while (resMarks[nonResTri]) nonResTri++;

                // find v corner of the triangle
                Triangle T = triangles[incidentTriangles[nonResTri]];
                int cor = -1;
                // Corner offsets follow v(): V1 sits at 3t+1, V2 at 3t+2 and V3 at 3t.
                if (T.V1 == v)
                    cor = incidentTriangles[nonResTri] * 3 + 1;
                if (T.V2 == v)
                    cor = incidentTriangles[nonResTri] * 3 + 2;
                if (T.V3 == v)
                    cor = incidentTriangles[nonResTri] * 3;

                // find reachable triangle from the corner
                fndNbs = VF(v, cor);
                
                // replace traversed triangle's "v"s with "freeIndex"s and mark as resolved
                for (int i = 0; i < fndNbs.Length; i++)
                {
                    // Triangles of this fan are marked resolved and have v replaced by freeIndex;
                    // VF reads only opposite, so later fan walks still work after these edits.
                    resMarks[incidentTriangles.IndexOf(fndNbs[i])] = true;

                    Triangle T1 = triangles[fndNbs[i]];
                    if (T1.V1 == v)
                        triangles[fndNbs[i]].V1 = freeIndex;
                    if (T1.V2 == v)
                        triangles[fndNbs[i]].V2 = freeIndex;
                    if (T1.V3 == v)
                        triangles[fndNbs[i]].V3 = freeIndex;
                }

                // goto the next region
                inc += fndNbs.Length;
                // Example: 7 incident triangles in fans of 3, 2 and 2; the first fan keeps v, the
                // loop runs twice, and v gains new indices freeIndex and freeIndex + 1.
                divCount++;
                freeIndex++;
            }

            // One copy of v's position per new index, so the split vertices coincide in space.
            Point3D[] pts = new Point3D[divCount];
            for (int i = 0; i < divCount; i++)
                pts[i] = points[v];

            return pts;
        }

        /// <summary>
        /// Removes unused vertices.
        /// </summary>
        internal void removeUnusedVertices(int ind)
        {
            // Marks each vertex referenced by a triangle; the ind argument only decides whether
            // the warning is printed.
            bool[] used = new bool[points.Length];
            for (int i = 0; i < triangles.Length; i++)
            {
                Triangle t = triangles[i];
                used[t.V1] = used[t.V2] = used[t.V3] = true;
            }

            bool found = false;
            for (int i = 0; i < used.Length; i++)
                if (!used[i]) found = true;

            if (found)
            {
                // The warning appears only when ind is 0; removal happens either way.
                if (ind == 0) Console.WriteLine("Warning: Found unused vertices. Removing. Please check your dataset.");

                int[] indices = new int[points.Length];

                int c = 0;
                // Used vertices get consecutive new indices in their old order. Example: 5 points
                // with vertex 2 unused map to 0, 1, -, 2, 3; entries of unused vertices stay 0 and
                // are never read.
                for (int i = 0; i < indices.Length; i++)
                {
                    if (used[i])
                    {
                        indices[i] = c;
                        c++;
                    }
                }

                Point3D[] nPts = new Point3D[c];
                for (int i = 0; i < points.Length; i++)
                    if (used[i])
                        nPts[indices[i]] = points[i];

                // Every triangle is rewritten to the compacted numbering; the corner table, sized
                // by the old point count, is not rebuilt.
                for (int i = 0; i < triangles.Length; i++)
                {
                    Triangle t = triangles[i];
                    t.V1 = indices[t.V1];
                    t.V2 = indices[t.V2];
                    t.V3 = indices[t.V3];
                    triangles[i] = t;
                }

                points = nPts;
            }
        }

        /// <summary>
        /// Copies only the points and triangles arrays with Array.Clone, which is shallow; the copy
        /// has no corner table until initCornerTable is called on it.
        /// </summary>
        internal TriangleMesh DeepCopy()
        {
            TriangleMesh tm = new TriangleMesh();
            tm.points = (Point3D[]) points.Clone();
            tm.triangles = (Triangle[]) triangles.Clone();
            return tm;
        }

        /// <summary>
        /// Passes every coordinate through Quantize and then Restore of a UniformQuantizer built
        /// with one millionth of MD, writing the restored values back into points; e.g. MD = 1000
        /// gives 0.001.
        /// </summary>
        internal void PrecisionHack(double MD)
        {
            double dst = 1e-6 * MD;

            UniformQuantizer quant = new UniformQuantizer(dst);
            for (int i = 0; i < points.Length; i++)
            {
                Point3D p = points[i];
                // X, Y and Z each go through the same quantizer independently.
                int q = quant.Quantize(p.X);
                p.X = quant.Restore(q);
                q = quant.Quantize(p.Y);
                p.Y = quant.Restore(q);
                q = quant.Quantize(p.Z);
                p.Z = quant.Restore(q);
                points[i] = p;
            }
        }

    }
}
