using System;
using System.Collections.Generic;
using System.IO;

namespace GeoLaplace
{
    /// <summary>
    /// Decodes the connectivity written by EdgebreakerCompressor.Run. A first pass replays the
    /// compressor's traversal on the symbol string to learn which edge of which triangle each
    /// triangle was entered through. The triangles are then rebuilt from the last one back to the
    /// first: every triangle is glued to the triangles decoded after it (its branches, the fan
    /// around a new vertex, the other side of a hole, a handle), so no split offset is needed. A
    /// vertex starts as one id per corner (the corner's own index) and the glued corners are
    /// merged.
    /// </summary>
    public class EdgebreakerTopologyDecompressor
    {
        private Stream inputStream;

        public Stream InputStream
        {
            get { return inputStream; }
            set { inputStream = value; }
        }

        // opposite corners of the decoded triangles: corner c belongs to triangle c / 3, the tip of
        // a symbol triangle is its corner 0, the edge opposite corner 1 its right edge and the edge
        // opposite corner 2 its left edge
        private int[] O;
        // vertex ids of merged corners (union-find)
        private int[] parent;

        // per triangle: symbol ('s' for a component seed), the child entered through corner k
        // (child[3t + k]), the hole length of an S on a hole, the handle partner corner of an S
        // and the start case of a seed
        private char[] kind;
        private int[] child;
        private int[] holeLength;
        private int[] handlePartner;
        private int[] seedCase;
        private int[] seedLoop;
        private int count;

        public void Run()
        {
            BinaryReader reader = new BinaryReader(inputStream);
            int numOfComponents = reader.ReadInt32();
            int[] handles = readInts(reader);
            int[] holes = readInts(reader);
            int[] holeStarts = readInts(reader);
            int[] symbols = ArithCoder.decode(inputStream);

            int triangles = numOfComponents + symbols.Length;
            O = new int[3 * triangles];
            parent = new int[3 * triangles];
            kind = new char[triangles];
            child = new int[3 * triangles];
            holeLength = new int[triangles];
            handlePartner = new int[triangles];
            seedCase = new int[triangles];
            seedLoop = new int[triangles];
            for (int i = 0; i < O.Length; i++)
            {
                O[i] = -1;
                child[i] = -1;
                parent[i] = i;
            }

            traverse(numOfComponents, symbols, handles, holes, holeStarts);

            for (int t = count - 1; t >= 0; t--)
            {
                if (kind[t] == 's')
                    decodeSeed(t);
                else
                    decodeTriangle(t);
            }
        }

        private static int[] readInts(BinaryReader reader)
        {
            int[] values = new int[reader.ReadInt32()];
            for (int i = 0; i < values.Length; i++)
                values[i] = reader.ReadInt32();
            return values;
        }

        /// <summary>
        /// Replays the compressor's control flow (startCompression and compress) on the symbols,
        /// numbering the triangles in the compressor's order and computing the compressor's own
        /// triangle ids (symbols + components + hole triangles so far) to match the handles.
        /// </summary>
        private void traverse(int numOfComponents, int[] symbols, int[] handles, int[] holes, int[] holeStarts)
        {
            Dictionary<int, int> handleOf = new Dictionary<int, int>();
            for (int i = 0; i + 1 < handles.Length; i += 2)
                handleOf[handles[i] / 3] = i;
            Dictionary<int, int> holeOf = new Dictionary<int, int>();
            for (int i = 0; i + 1 < holes.Length; i += 2)
                if (holes[i] > 0)
                    holeOf[holes[i]] = holes[i + 1];

            Dictionary<int, int> byId = new Dictionary<int, int>();
            List<int> handleS = new List<int>();
            int position = 0, invisible = 0, sCounter = 0, holeIndex = 0, startIndex = 0;
            for (int component = 0; component < numOfComponents; component++)
            {
                int seed = count++;
                kind[seed] = 's';
                int code = 0;
                if (startIndex < holeStarts.Length && holeStarts[startIndex] == component)
                {
                    startIndex++;
                    while (holeIndex < holes.Length && holes[holeIndex] > 0)
                        holeIndex += 2;
                    code = holes[holeIndex];
                    seedLoop[seed] = holes[holeIndex + 1];
                    holeIndex += 2;
                    if (code != -9)
                        invisible += seedLoop[seed] + 2;
                    if (code == -7)
                    {
                        // the second loop is the one through the seed's third vertex
                        seedLoop[seed] = holes[holeIndex + 1];
                        invisible += seedLoop[seed] + 2;
                        holeIndex += 2;
                    }
                }
                seedCase[seed] = code;
                if (code == -4)
                    position = traverseBranch(3 * seed + 1, symbols, position, component, ref invisible, ref sCounter, handleOf, holeOf, byId, handleS);
                if (code != -9 && position < symbols.Length)
                    position = traverseBranch(3 * seed, symbols, position, component, ref invisible, ref sCounter, handleOf, holeOf, byId, handleS);
            }

            // a handle glues the left edge of an S to an edge of a later triangle: both are named
            // by the compressor's corner ids
            foreach (int s in handleS)
            {
                int corner = handles[handlePartner[s] + 1];
                handlePartner[s] = 3 * byId[corner / 3] + corner % 3;
            }
        }

        /// <summary>
        /// One compress call of the compressor, entered through the edge opposite corner gate.
        /// After an S the right branch runs first; an S whose left triangle is reached through a
        /// handle then ends its level, any other S continues with its left branch.
        /// </summary>
        private int traverseBranch(int gate, int[] symbols, int position, int component, ref int invisible, ref int sCounter,
            Dictionary<int, int> handleOf, Dictionary<int, int> holeOf, Dictionary<int, int> byId, List<int> handleS)
        {
            Stack<int> pending = new Stack<int>();
            while (true)
            {
                int t = count++;
                child[gate] = t;
                position++;
                int id = position + component + invisible;
                byId[id] = t;
                kind[t] = "CLERS"[symbols[position - 1]];
                gate = 3 * t + 1;
                if (kind[t] == 'R')
                {
                    gate = 3 * t + 2;
                }
                else if (kind[t] == 'S')
                {
                    sCounter++;
                    if (holeOf.ContainsKey(sCounter))
                    {
                        holeLength[t] = holeOf[sCounter];
                        invisible += holeLength[t] + 2;
                    }
                    else if (handleOf.ContainsKey(id))
                    {
                        handleS.Add(t);
                        handlePartner[t] = handleOf[id];
                        pending.Push(-1);
                    }
                    else
                    {
                        pending.Push(3 * t + 2);
                    }
                }
                else if (kind[t] == 'E')
                {
                    gate = -1;
                    while (pending.Count > 0 && gate == -1)
                        gate = pending.Pop();
                    if (gate == -1)
                        return position;
                }
            }
        }

        /// <summary>
        /// Glues a symbol triangle to the triangles decoded after it that share an edge with it.
        /// </summary>
        private void decodeTriangle(int t)
        {
            int c = 3 * t;
            for (int k = 1; k < 3; k++)
            {
                if (child[c + k] >= 0)
                    glue(c + k, 3 * child[c + k]);
            }
            if (kind[t] == 'C')
            {
                // the tip is new here, so every other triangle around it comes later and the fan
                // from the right neighbour ends at the left neighbour
                glue(c + 2, turn(c, true));
            }
            else if (kind[t] == 'S' && holeLength[t] > 0)
            {
                glue(c + 2, walkHole(c, holeLength[t]));
            }
            else if (kind[t] == 'S' && child[c + 2] < 0)
            {
                glue(c + 2, handlePartner[t]);
            }
        }

        /// <summary>
        /// Corner 0 of a seed is the corner it of startCompression, 1 is next(it) and 2 prev(it).
        /// </summary>
        private void decodeSeed(int t)
        {
            int c = 3 * t;
            if (seedCase[t] == -9)
                return;
            if (seedCase[t] == -4)
                glue(c + 1, 3 * child[c + 1]);
            glue(c, 3 * child[c]);
            if (seedCase[t] == -3)
                return;
            // the vertex next(it) is not on a border: its fan closes behind the seed
            glue(c + 2, turn(c + 1, false));
            if (seedCase[t] == 0)
                glue(c + 1, turn(c + 2, true));
            else if (seedCase[t] == -7)
                glue(c + 1, walkHole(c + 2, seedLoop[t]));
        }

        /// <summary>
        /// Turns around the vertex of corner c through glued edges, starting across the edge
        /// opposite next(c) (or prev(c)), and returns the corner facing the free edge where the
        /// fan ends.
        /// </summary>
        private int turn(int c, bool acrossNext)
        {
            int start = c;
            while (true)
            {
                int e = acrossNext ? next(c) : prev(c);
                if (O[e] < 0)
                    return e;
                c = acrossNext ? next(O[e]) : prev(O[e]);
                if (c == start)
                    throw new Exception("Corrupted connectivity stream");
            }
        }

        /// <summary>
        /// The vertex of corner c lies on a border loop of the given length and its fan is cut
        /// by c's triangle. Walks from the end of the fan behind the edge opposite next(c) along
        /// the loop back to the vertex and returns the corner facing the free edge on the other
        /// side, which is the partner of the edge opposite prev(c).
        /// </summary>
        private int walkHole(int c, int length)
        {
            int e = turn(c, true);
            for (int i = 1; i < length; i++)
                e = turn(next(e), true);
            return turn(next(e), true);
        }

        private void glue(int a, int b)
        {
            O[a] = b;
            O[b] = a;
            union(next(a), prev(b));
            union(prev(a), next(b));
        }

        private int find(int v)
        {
            while (parent[v] != v)
            {
                parent[v] = parent[parent[v]];
                v = parent[v];
            }
            return v;
        }

        private void union(int a, int b)
        {
            parent[find(a)] = find(b);
        }

        private static int next(int c)
        {
            return c % 3 == 2 ? c - 2 : c + 1;
        }

        private static int prev(int c)
        {
            return c % 3 == 0 ? c + 2 : c - 1;
        }

        /// <summary>
        /// Three vertex ids per triangle, numbered densely in order of first appearance.
        /// </summary>
        public int[] getV()
        {
            int[] ids = new int[parent.Length];
            int[] number = new int[parent.Length];
            int n = 0;
            for (int i = 0; i < parent.Length; i++)
            {
                int root = find(i);
                if (number[root] == 0)
                    number[root] = ++n;
                ids[i] = number[root] - 1;
            }
            return ids;
        }

        /// <summary>
        /// Border loops are left open rather than closed with virtual triangles, so there are none.
        /// </summary>
        public int[] getInvisibleTriangles()
        {
            return new int[0];
        }
    }
}
