/*
 * Encodes the connectivity of a triangle mesh as an Edgebreaker CLERS symbol string, plus lists of
 * hole, handle and component-start records, and can write them all to a stream. Run calls init to
 * build a corner table, where V gives each corner's vertex and O gives its opposite corner or -1
 * on a boundary. It then calls startCompression once per connected piece. That method places a
 * seed triangle according to how many of its vertices lie on a boundary, records hole codes and
 * hands off to the recursive compress, which emits one symbol per further triangle. The marks in M
 * and U and the counters lastTriangle, sCounter and invisibleTriangles are shared by all these
 * methods, and init resets them at the start of each Run.
 */
using System;
using System.Collections.Generic;

namespace GeoLaplace
{
    public class EdgebreakerCompressor
    {
        /// <summary>
        /// Raised by initFirstTriangle for each seed triangle with its three vertex ids; like every
        /// handler here it is invoked only when non-null.
        /// </summary>
        public EventHandler firstTriangleEventHandler;

        /// <summary>
        /// Raised in compress before a triangle's symbol when the vertex at the entering corner has
        /// M &lt;= 0, with the same payload as the symbol events.
        /// </summary>
        public EventHandler newVectorEventHandler;

        /// <summary>
        /// The C, L, E, R and S handlers each receive the vertex at the current corner, the vertex
        /// opposite it across the entry edge, the two ends of that edge, and the indices of the new
        /// triangle and of the one it was entered from.
        /// </summary>
        public EventHandler C_EventHandler;

        public EventHandler L_EventHandler;

        public EventHandler E_EventHandler;

        public EventHandler R_EventHandler;

        public EventHandler S_EventHandler;

        public EventHandler progressEventHandler;

        //Informace o vstupni trojuhelnikove siti
        private Triangle[] triangles;
        /// <summary>
        /// Sizes M, so every vertex id in the input must be below this value.
        /// </summary>
        private int verticesCount;
        /// <summary>
        /// Counts the seeds started by Run. While a piece is being compressed it still holds the
        /// count before that piece, and it is the value stored in holeStartingComponents and used
        /// to shift handle positions by 3 per component.
        /// </summary>
        private int numOfComponents;
        //Hlavni datove struktury
        // "corner table" neboli tabulka identifikatoru vrcholu trojuhelniku
        private int[] V;
        // tabulka protejsku trojuhelniku
        private int[] O;
        /// <summary>
        /// Per-vertex mark: 0 unreached, -1 on a boundary edge but not yet reached, -2 set by
        /// markHole, otherwise the first corner that reached the vertex plus one (corner 0 stores
        /// 1), so that 0 stays free to mean unreached.
        /// </summary>
        private int[] M;
        /// <summary>
        /// Per-triangle mark: 0 unvisited, 1 visited, or a value above 1 for a triangle that
        /// emitted S through checkAvailability. That value is (lastTriangle + invisibleTriangles) *
        /// 3 + 2 at the moment of the S, so that later handle records can point at it.
        /// </summary>
        private int[] U;
        // "stack" na navstivene trojuhelniky, pro vypocet smeru rozchazeni v dekompresi
        private LinkedList<int> visitedTriangles; 
        //retezec sekvenci CLERS
        private char[] CLERS;
        //index posledniho trojuhelniku zakodovaneho ve vetsi
        private int lastTriangle;
        //citac symbolu 'S' v sekvenci CLERS
        private int sCounter;
        //seznam navazani (dvojice indexu CLERS a komponenty)
        private LinkedList<int> handles;
        /// <summary>
        /// Flat list of pairs. markHole appends (sCounter, boundary vertex count); the seed cases
        /// in startCompression swap the first value for a negative code from -1 to -9, while pairs
        /// added from compress keep the positive sCounter.
        /// </summary>
        private LinkedList<int> holes;
        //seznam pocatecnich indexu komponent v sekvenci Clers
        private LinkedList<int> holeStartingComponents;
        //pomocna promenna pro ovladani udalosti informujici o prubehu komprese
        private int progressStep;

        //proud, do ktereho se zapisuji zakodovana data, pokud je null, data se na proud nezapisuji
        private System.IO.Stream outputStream;

        public System.IO.Stream OutputStream
        {
            get { return outputStream; }
            set { outputStream = value; }
        }

        /// <summary>
        /// Sum of d1 + 2 over every markHole call; it is added to the triangle positions stored in
        /// handle records and S marks.
        /// </summary>
        private int invisibleTriangles;

        public EdgebreakerCompressor()
        {
        }

        //vstup je pole trojuhelniku a pocet vrcholu
        public void Run(Triangle[] inputTris, int vertices)
        {
            
            this.triangles = inputTris;
            this.verticesCount = vertices;
            int startingIndex = 0;
            numOfComponents = 0;
            init();
            //pomocna promenna pro ovladani udalosti informujici o prubehu komprese
            this.progressStep = CLERS.Length / 7 + 1;
            //proces komprimovani
            while (true)
            {
                //zacni vygenerovat novou sekvenci CLERS
                startCompression(startingIndex);
                numOfComponents++;
                // Stops once the count of encoded symbols reaches the number of triangles minus
                // the components, since each component's seed triangle carries no symbol.
                if (lastTriangle >= U.Length - numOfComponents)
                {
                    // vsechny trojuhelniky navstiveny, konec algoritmu
                    break;
                }
                //hledej dalsi nenavstiveny trojuhelnik
                for (int i = 0; i < U.Length; i++)
                {
                    if (U[i] == 0)
                    {
                        startingIndex = i * 3;
                        break;
                    }
                }
            }

            //konec komprimovani, pokud je zadany proud pro vystup, zapis vystup do proudu
            if (outputStream != null && outputStream.CanWrite)
            {
                System.IO.BinaryWriter writer = new System.IO.BinaryWriter(outputStream);                

                ArithCoder entroCodingClers = new ArithCoder(outputStream);
                

                writer.Write(numOfComponents);
                writer.Write(handles.Count);
                foreach (int h in handles)
                {
                    writer.Write(h);
                }
                
                writer.Write(holes.Count);
                foreach (int h in holes)
                {
                    writer.Write(h);
                }
                writer.Write(holeStartingComponents.Count);
                foreach (int h in holeStartingComponents)
                {
                    writer.Write(h);
                }

                // Only the first lastTriangle entries of CLERS hold symbols; they map C=0, L=1,
                // E=2, R=3, S=4. An unmatched symbol prints a message and leaves its entry at the
                // array default 0.
                int[] cps = new int[lastTriangle];              
                for (int i = 0; i < cps.Length; i++)
                {
                    switch (CLERS[i])
                    {
                        case 'C':
                            cps[i] = 0;
                            break;
                        case 'L':
                            cps[i] = 1;
                            break;
                        case 'E':
                            cps[i] = 2;
                            break;
                        case 'R':
                            cps[i] = 3;
                            break;
                        case 'S':
                            cps[i] = 4;
                            break;
                        case 'D':
                        default:
                            Console.WriteLine("Error! Unknown CLERS symbol");
                            break;
                    }
                }
                entroCodingClers.Encode(cps);                
            }
        }

        //inicializuj potrebne promenne a datove struktury
        private void init()
        {
            //inicializuj hlavni datove struktury
            //V je pole ukazujici na identifikatory vrcholu trojuhelniku [c] -> V[c]
            V = new int[triangles.Length * 3];
            //O je pole ukazujici na protejsi roh [c] -> corner
            O = new int[triangles.Length * 3];
            //pole ukazujici na oznaceni vrcholu [v] -> c + 1
            M = new int[verticesCount];
            //pole, ktere rika, jestli trojuhelnik byl navstiven nebo ne [triangle] -> {0; 1}
            U = new int[triangles.Length];
            //trojuhelniky, ktere byly navstiveny
            visitedTriangles = new LinkedList<int>();

            //inicializace promennych
            int i;
            // Corner 3k + j belongs to triangle k, so V, O and U are all indexed through tri(c) =
            // c / 3.
            for (i = 0; i < O.Length; i++)
            {
                //inicializace protejsich trojuhelniku, vsechno na -1
                O[i] = -1;
            }
            for (i = 0; i < M.Length; i++)
            {
                //vsechny vrcholy jsou nenavstiveny
                M[i] = 0;
            }
            for (i = 0; i < U.Length; i++)
            {
                U[i] = 0;
                
            }
            // One symbol per triangle except the seed, so a single piece of n triangles fills
            // exactly n - 1 slots; each further piece leaves one more slot at the end unused.
            CLERS = new char[triangles.Length - 1];

            //projit polem trojuhelniku, pro kazdy utvorit 3 vektory, pokud uz existuje vektor v mape, nemapuj znovu
            int k = 0;
            //vytvoreni mapy pro prohledavani sousedu trojuhelniku
            Dictionary<Line, int> map = new Dictionary<Line, int>();
            foreach (Triangle t in triangles)
            {

                //vrcholy, ze kterych trojuhelnik sklada
                V[3 * k] = t.V1;
                V[3 * k + 1] = t.V2;
                V[3 * k + 2] = t.V3;
                //vektory z indexu trojuhelniku mape
                Line l1 = new Line(t.V1, t.V2, true);
                Line l2 = new Line(t.V3, t.V1, true);
                Line l3 = new Line(t.V2, t.V3, true);

                // A triangle sharing a directed edge with an earlier one is skipped: k is not
                // advanced, so the next triangle overwrites its slots in V.
                if (map.ContainsKey(l3) || map.ContainsKey(l2) || map.ContainsKey(l1))
                {
                    Console.WriteLine("Problem with mesh, possibly non-manifold or inconsistent orientation");
                }
                else
                {
                    // Each directed edge maps to the corner opposite it: V2->V3 to corner 3k,
                    // V3->V1 to 3k+1 and V1->V2 to 3k+2.
                    map.Add(l3, 3 * k);
                    map.Add(l2, 3 * k + 1);
                    map.Add(l1, 3 * k + 2);
                    k++;
                }
            }
            //opacne, pro vsechny trojuhelniky najit protejsi
            //pro kazdy trojuhelnik najdi index ve vrcholove tabulce protejsiho trojuhelniku
            for (i = 0; i < k; i++)
            {
                //vytvori pro obraceny vektor k vektoru v "corner table", pokud existuje, najde index v mape
                Line l1 = new Line(V[3 * i + 1], V[3 * i], true);
                Line l2 = new Line(V[3 * i], V[3 * i + 2], true);
                Line l3 = new Line(V[3 * i + 2], V[3 * i + 1], true);

                // Corner 3i faces the edge V[3i+1]->V[3i+2]. A neighbour with the same orientation
                // stores that edge as V[3i+2]->V[3i+1], so looking up the swapped pair gives the
                // neighbour's corner across the shared edge, and the links come out mutual:
                // O[O[c]] == c.
                if (map.ContainsKey(l3))
                {
                    O[3 * i] = map[l3];
                }
                if (map.ContainsKey(l2))
                {
                    O[3 * i + 1] = map[l2];
                }
                if (map.ContainsKey(l1))
                {
                    O[3 * i + 2] = map[l1];
                }
            }

            //pro vrcholy na hranicich (bez protejsiho trojuhelniku) nastav M[v] na -1
            for (i = 0; i < O.Length; i++)
            {
                // A corner with no opposite faces a boundary edge whose endpoints are at next(i)
                // and prev(i); both vertices get -1.
                if (O[i] == -1)
                {
                    M[V[next(i)]] = -1;
                    M[V[prev(i)]] = -1;
                }
            }
            //inicializace dalsich promennych
            lastTriangle = 0;
            invisibleTriangles = 0;

            sCounter = 0;//citac symbolu 'S'
            handles = new LinkedList<int>();//pomocna struktura ukladajici navazani a komponenty
            holes = new LinkedList<int>();//pomocna struktura obsahujici komponenty
            holeStartingComponents = new LinkedList<int>();//pomocna struktura obsahujici pocatky jednotlivych komponent
        }

        //zacni kodovat od rohu c
        private void startCompression(int c)
        {            
            // Rotates to a corner with a neighbour across its opposite edge. If the loop does not
            // return, O[it] is not -1 afterwards, so the final compress(O[it]) has a corner to
            // enter.
            int it = c;
            //prohledej trojuhelnik, pokud je sousedni trojuhelnik na hranici
            while (O[it] == -1)
            {
                it = next(it);
                //trojuhelnik nema zadneho souseda
                if (it == c)
                {
                    //uloz, ve spodni strukture se nachazi komponenta zacinajici timto indexem
                    holeStartingComponents.AddLast(numOfComponents);
                    // All three edges lie on the boundary, so the triangle forms a piece by
                    // itself: it is recorded as code -9 with 3 boundary vertices, emits no symbol
                    // and skips the final compress.
                    initFirstTriangle(it);
                    //oznac vrcholy tohoto trojuhelnku
                    M[V[it]] = it + 1;
                    M[V[next(it)]] = next(it) + 1;
                    M[V[prev(it)]] = prev(it) + 1;
                    holes.AddLast(-9);//osamoceny trojuhelnik
                    holes.AddLast(3);
                    return;
                }
            }
            // A vertex is flagged if it is already negative in M or lies on a boundary edge.
            // Because O[it] != -1 here, only the edges opposite next(it) and prev(it) can set a
            // flag; for example O[next(it)] == -1 flags both V[it] and V[prev(it)].
            int bv = 0, rv = 0, lv = 0;
            if (M[V[it]] < 0 || O[next(it)] == -1 || O[prev(it)] == -1)
            {
                bv = 1;
            }
            if (M[V[next(it)]] < 0 || O[it] == -1 || O[prev(it)] == -1)
            {
                rv = 1;
            }
            if (M[V[prev(it)]] < 0 || O[next(it)] == -1 || O[it] == -1)
            {
                lv = 1;
            }

            // The number of flagged vertices decides how the seed is rotated and which negative
            // code replaces the sCounter value appended by markHole.
            switch (bv + rv + lv)
            {
                //1 hranicni vrchol
                case 1:
                    // Turns it to the vertex that still reads -1, so that the hole walk starts
                    // there.
                    while (M[V[it]] != -1)
                    {
                        it = next(it);
                    }
                    //uloz, ve spodni strukture se nachazi komponenta zacinajici timto indexem
                    holeStartingComponents.AddLast(numOfComponents);
                    initFirstTriangle(it);

                    M[V[it]] = it + 1;
                    M[V[next(it)]] = next(it) + 1;
                    M[V[prev(it)]] = prev(it) + 1;
                    markHole(it);                    
                    // markHole appended (sCounter, count); this swaps the sCounter for code -1 and
                    // keeps the count. The same take-two, push-code pattern recurs in the other
                    // cases.
                    int aa = holes.Last.Value;
                    holes.RemoveLast();
                    holes.RemoveLast();
                    holes.AddLast(-1);
                    holes.AddLast(aa);
                    break;
                //2 hranicni vrcholy
                case 2:
                    // Exactly one flag is 0, so after these turns V[it] and V[prev(it)] are the
                    // flagged vertices and V[next(it)] is not.
                    if (bv == 0) { it = prev(it); }
                    if (lv == 0) { it = next(it); }
                    initFirstTriangle(it);

                    markHole(it);
                    aa = holes.Last.Value;
                    holes.RemoveLast();
                    holes.RemoveLast();
                    // If V[prev(it)] still reads -1, the first walk did not set it to -2, so a
                    // second markHole starts from prev(it) and both walks are stored under -7.
                    // Otherwise code -4 is used and the right neighbour's region is compressed
                    // before the final compress(O[it]).
                    if (O[next(it)] != -1)//pravou cestou lze pokracovat?
                    {
                        if (M[V[prev(it)]] == -1)
                        {
                            holes.AddLast(-7);
                            holes.AddLast(aa);
                            markHole(prev(it));
                            aa = holes.Last.Value;
                            holes.RemoveLast();
                            holes.RemoveLast();
                            holes.AddLast(-7);
                            holes.AddLast(aa);
                            M[V[it]] = it + 1;
                            M[V[next(it)]] = next(it) + 1;
                            M[V[prev(it)]] = prev(it) + 1;
                            //ulozit novy zacatek komponenty
                            holeStartingComponents.AddLast(numOfComponents);
                        }
                        else
                        {
                            holes.AddLast(-4);
                            holes.AddLast(aa);
                            M[V[it]] = it + 1;
                            M[V[next(it)]] = next(it) + 1;
                            M[V[prev(it)]] = prev(it) + 1;
                            compress(O[next(it)]);
                            //ulozit novy zacatek komponenty
                            holeStartingComponents.AddLast(numOfComponents);
                        }
                    }
                    else
                    {
                        // No neighbour across the edge opposite next(it): one walk is recorded
                        // under code -2.
                        M[V[it]] = it + 1;
                        M[V[next(it)]] = next(it) + 1;
                        M[V[prev(it)]] = prev(it) + 1;
                        holes.AddLast(-2);
                        holes.AddLast(aa);
                        //ulozit novy zacatek komponenty
                        holeStartingComponents.AddLast(numOfComponents);
                    }
                    break;
                //3 hranicni vrcholy
                case 3:
                    // Only the edge opposite it has a neighbour: one walk from next(it) is
                    // recorded under code -3.
                    if (O[next(it)] == -1 && O[prev(it)] == -1)
                    {
                        initFirstTriangle(it);

                        //ulozit novy zacatek komponenty
                        holeStartingComponents.AddLast(numOfComponents);

                        markHole(next(it));
                        aa = holes.Last.Value;
                        holes.RemoveLast();
                        holes.RemoveLast();
                        holes.AddLast(-3);
                        holes.AddLast(aa);
                        M[V[it]] = it + 1;
                        M[V[next(it)]] = next(it) + 1;
                        M[V[prev(it)]] = prev(it) + 1;
                    }
                    else
                    {
                        // Three boundary vertices with two neighbours: markHole's pair is taken
                        // off before both sides are traversed recursively, since they may add
                        // pairs of their own, and is put back with the -6 code afterwards.
                        if (O[prev(it)] != -1 && O[next(it)] != -1)//zataceni do dvou smeru
                        {
                            initFirstTriangle(it);

                            //oznac jeho vrcholy
                            M[V[it]] = it + 1;
                            M[V[next(it)]] = next(it) + 1;
                            M[V[prev(it)]] = prev(it) + 1;
                            holeStartingComponents.AddLast(numOfComponents);
                            markHole(next(it));
                            aa = holes.Last.Value;
                            holes.RemoveLast();
                            holes.RemoveLast();
                            // The left region is compressed before the right one, and both before
                            // the final compress(O[it]).
                            compress(O[prev(it)]);
                            compress(O[next(it)]);
                            holes.AddLast(-6);
                            holes.AddLast(aa);
                        }
                        else if (O[next(it)] != -1 || O[prev(it)] != -1)//zataceni jednim smerem
                        {
                            // Exactly one side edge has a neighbour. Turning to prev(it) when that
                            // edge is the one opposite prev(it) leaves neighbours across the edges
                            // opposite it and next(it) and none across prev(it), in both cases.
                            if (O[prev(it)] != -1)
                            {
                                it = prev(it);
                            }

                            initFirstTriangle(it);
                            markHole(next(it));
                            aa = holes.Last.Value;
                            holes.RemoveLast();
                            holes.RemoveLast();
                            // As in the -7 case, a vertex still at -1 needs a second walk and both
                            // are stored under -8; otherwise the region across next(it) is
                            // compressed and code -5 is pushed.
                            if (M[V[prev(it)]] == -1)
                            {
                                holes.AddLast(-8);
                                holes.AddLast(aa);
                                markHole(prev(it));
                                aa = holes.Last.Value;
                                holes.RemoveLast();
                                holes.RemoveLast();
                                holes.AddLast(-8);
                                holes.AddLast(aa);
                                M[V[it]] = it + 1;
                                M[V[next(it)]] = next(it) + 1;
                                M[V[prev(it)]] = prev(it) + 1;                                                            
                                holeStartingComponents.AddLast(numOfComponents);
                            }
                            else
                            {                             
                                M[V[it]] = it + 1;
                                M[V[next(it)]] = next(it) + 1;
                                M[V[prev(it)]] = prev(it) + 1;
                                compress(O[next(it)]);         
                   
                                holes.AddLast(-5);
                                holes.AddLast(aa);
                                holeStartingComponents.AddLast(numOfComponents);
                            }
                        }
                    }
                    break;
                //bez hranicnich vrcholu
                default:
                    // No flagged vertex: a plain seed with no hole record and no component-start
                    // entry.
                    initFirstTriangle(it);
                    M[V[it]] = it + 1;
                    M[V[next(it)]] = next(it) + 1;
                    M[V[prev(it)]] = prev(it) + 1;
                    break;
            }
            //pokud je protejsi trojuhelnik jeste neprohledany, pust rekurzi
            
            if (U[tri(O[it])] == 0)
            {//recursion
                // Enters the region across the edge opposite it; if a side traversal above has
                // already visited that triangle, only a message is printed.
                compress(O[it]);
            }
            else
            {
                Console.WriteLine("can't compress ... U[" + tri(O[it]) + "]");
            }            
        }



        /// <summary>
        /// Marks the seed visited without advancing lastTriangle, so it gets no CLERS symbol; the
        /// event reports V[next] as the left vertex and V[prev] as the right one.
        /// </summary>
        private void initFirstTriangle(int firstTriangleCorner)
        {
                U[tri(firstTriangleCorner)] = 1;
                visitedTriangles.AddLast(tri(firstTriangleCorner));
                if (firstTriangleEventHandler != null)
                {
                    TopologyEventData eventData = new TopologyEventData();                                                                        
                    eventData.CornerVertexIndex = V[firstTriangleCorner];
                    eventData.LeftCornerVertexIndex = V[next(firstTriangleCorner)];
                    eventData.RightCornerVertexIndex = V[prev(firstTriangleCorner)];                                                                             
                    firstTriangleEventHandler(this, eventData);
                }

        }

        private void compressNewVector(int c)
        {      
            // Every corner passed to compress comes from an O link, so O[c] lies in the triangle
            // just left and the opposite, left and right fields describe the shared edge.
            if (newVectorEventHandler != null)
            {
                TopologyEventData eventData = new TopologyEventData();
                eventData.CornerVertexIndex = V[c];
                eventData.OpositeCornerVertexIndex = V[O[c]];
                eventData.LeftCornerVertexIndex = V[prev(O[c])];
                eventData.RightCornerVertexIndex = V[next(O[c])];
                eventData.NewTriangleIndex = tri(c);
                eventData.LastTriangleIndex = tri(O[c]);           
                newVectorEventHandler(this, eventData);
            }            
        }

        private void CEvent(int c)
        {
            // The five symbol events build the same payload; only the handler differs.
            if (C_EventHandler != null)
            {
                TopologyEventData eventData = new TopologyEventData();
                eventData.CornerVertexIndex = V[c];
                eventData.OpositeCornerVertexIndex = V[O[c]];
                eventData.LeftCornerVertexIndex = V[prev(O[c])];
                eventData.RightCornerVertexIndex = V[next(O[c])];
                eventData.NewTriangleIndex = tri(c);
                eventData.LastTriangleIndex = tri(O[c]);                
                C_EventHandler(this, eventData);
            }
        }

        private void LEvent(int c)
        {
            if (L_EventHandler != null)
            {
                TopologyEventData eventData = new TopologyEventData();
                eventData.CornerVertexIndex = V[c];
                eventData.OpositeCornerVertexIndex = V[O[c]];
                eventData.LeftCornerVertexIndex = V[prev(O[c])];
                eventData.RightCornerVertexIndex = V[next(O[c])];
                eventData.NewTriangleIndex = tri(c);
                eventData.LastTriangleIndex = tri(O[c]);                
                L_EventHandler(this, eventData);
            }
        }

        private void EEvent(int c)
        {
            if (E_EventHandler != null)
            {
                TopologyEventData eventData = new TopologyEventData();
                eventData.CornerVertexIndex = V[c];
                eventData.OpositeCornerVertexIndex = V[O[c]];
                eventData.LeftCornerVertexIndex = V[prev(O[c])];
                eventData.RightCornerVertexIndex = V[next(O[c])];
                eventData.NewTriangleIndex = tri(c);
                eventData.LastTriangleIndex = tri(O[c]);                
                E_EventHandler(this, eventData);
            }
        }

        private void REvent(int c)
        {
            if (R_EventHandler != null)
            {
                TopologyEventData eventData = new TopologyEventData();
                eventData.CornerVertexIndex = V[c];
                eventData.OpositeCornerVertexIndex = V[O[c]];
                eventData.LeftCornerVertexIndex = V[prev(O[c])];
                eventData.RightCornerVertexIndex = V[next(O[c])];
                eventData.NewTriangleIndex = tri(c);
                eventData.LastTriangleIndex = tri(O[c]);                
                R_EventHandler(this, eventData);
            }
        }

        private void SEvent(int c)
        {
            if (S_EventHandler != null)
            {
                TopologyEventData eventData = new TopologyEventData();
                eventData.CornerVertexIndex = V[c];
                eventData.OpositeCornerVertexIndex = V[O[c]];
                eventData.LeftCornerVertexIndex = V[prev(O[c])];
                eventData.RightCornerVertexIndex = V[next(O[c])];
                eventData.NewTriangleIndex = tri(c);
                eventData.LastTriangleIndex = tri(O[c]);                
                S_EventHandler(this, eventData);
            }
        }
        //hlavni funkce, zpracovava dosud nenavstivene trojuhelniky
        //vstupni udaj je roh c
        private void compress(int c)
        {   
            // Each pass handles one triangle entered at corner c, writes its symbol and moves c to
            // the next corner. E ends the loop; an S from checkAvailability recurses into the
            // right side and then continues to the left.
            while (true)
            { 
                U[tri(c)] = 1;
                visitedTriangles.AddLast(tri(c));                
                // lastTriangle counts symbols, so index lastTriangle - 1 is this triangle's slot;
                // the first triangle after a seed writes CLERS[0].
                lastTriangle++;                
                //zpracuj handle u praveho nebo leveho souseda
                if(right(c) != -1)
                if (U[tri(right(c))] > 1)
                {
                    // A neighbour whose U holds an S mark produces a handle pair: the mark shifted
                    // by 3 per component, and this triangle's position with +1 for the right side
                    // or +2 for the left. Because the else pairs with the inner if, the left test
                    // runs only when right(c) exists and is not S-marked. Example: mark 14,
                    // lastTriangle 9, no earlier components or hidden triangles gives (14, 28).
                    handles.AddLast(U[tri(right(c))] + 3 * numOfComponents);
                    handles.AddLast((lastTriangle + numOfComponents + invisibleTriangles) * 3 + 1);
                }
                else if (left(c) != -1 && U[tri(left(c))] > 1)
                {
                    handles.AddLast(U[tri(left(c))] + 3 * numOfComponents);
                    handles.AddLast((lastTriangle + numOfComponents + invisibleTriangles) * 3 + 2);
                }

                // Fires for a vertex that is unreached (0) or negative (-1 or -2).
                if (M[V[c]] <= 0)
                {                    
                    compressNewVector(c);
                }
                
                if (M[V[c]] == 0)
                {
                    CLERS[lastTriangle - 1] = 'C';
                    CEvent(c);
                    //nejdrive oznac
                    M[V[c]] = c + 1;
                    c = right(c);

                    //kompresuj od prave strany dal
                }
                else if (M[V[c]] == -1)
                {
                    // A boundary vertex reached for the first time gives S and walks its hole; the
                    // pair that markHole appends stays as it is, so its first value is the
                    // positive sCounter.
                    sCounter++;
                    CLERS[lastTriangle - 1] = 'S';
                    SEvent(c);
                    M[V[c]] = c + 1;
                    markHole(c);
                    //pokracovat kodovat od prave cesty dal
                    c = right(c);                    
                }
                else if (right(c) == -1 || (right(c) != -1 && U[tri(right(c))] > 0))
                {
                    //pokud leva komponenta nevede nikam
                    if (left(c) == -1 || (left(c) != -1 && U[tri(left(c))] > 0))
                    {
                        // Both neighbours are missing or visited, so E ends this call. The -1
                        // tests come first because tri(-1) is 0 under C# integer division and
                        // would read U[0].
                        CLERS[lastTriangle - 1] = 'E';
                        EEvent(c);
                        return;
                    }
                    else
                    {
                        // Only the right side is closed: R, and the walk goes on to the left
                        // neighbour.
                        CLERS[lastTriangle - 1] = 'R';
                        REvent(c);
                        c = left(c);
                    }
                    
                }
                else if (left(c) == -1 || (left(c) != -1 && U[tri(left(c))] > 0))
                {
                    // Only the left side is closed: L, and the walk goes on to the right
                    // neighbour.
                    CLERS[lastTriangle - 1] = 'L';
                    LEvent(c);
                    c = right(c);
                }
                else
                {
                    // Both neighbours are unvisited and M[V[c]] is neither 0 nor -1. S is emitted
                    // when checkAvailability allows it; otherwise the triangle is coded as C
                    // without changing M.
                    if (checkAvailability(c))
                    {  
                        sCounter++;
                        // The S mark is stored before recursing so that triangles reached on the
                        // right side can record a handle to it; lastTriangle 4 and no hidden
                        // triangles give 4 * 3 + 2 = 14.
                        U[tri(c)] = (lastTriangle + invisibleTriangles) * 3 + 2;
                        CLERS[lastTriangle - 1] = 'S';
                        SEvent(c);
                        // The right side is finished first; if it wrapped round to the left
                        // neighbour, that triangle is already visited and this call returns.
                        compress(right(c));
                        c = left(c);
                        if (U[tri(c)] > 0)
                        { 
                            return;
                        }
                    }
                    else
                    {
                        compressNewVector(c);
                        CLERS[lastTriangle - 1] = 'C';
                        CEvent(c);
                        c = right(c);
                    }
                }
            }
            
        }
        //projdi hranici diry od rohu c
        //uloz pocet symbolu 'S' a pocet hranicnich vrcholu
        private void markHole(int c)
        {
            // Starts at next(c). Across an existing link the walk moves to prev(O[c]); across a
            // boundary edge it steps to prev(c), sets that vertex to -2 and counts it in d1. It
            // stops when prev(c) is the start corner again, then appends sCounter and d1.
            int d1 = 0;
            int d3;
            int d4 = c;
            d3 = c;
            c = next(c);
            while (true)
            {
                if (O[c] != -1)
                {
                    c = prev(O[c]);
                    if (prev(c) == d4)
                    {
                        //uloz celkovy pocet symbolu 'S' a pocet vrcholu na hranici
                        holes.AddLast(sCounter);
                        holes.AddLast(d1);
                        // A hole with 5 boundary vertices adds 7.
                        invisibleTriangles += d1 + 2;
                        break;
                    }
                }
                else
                {
                    c = prev(c);

                    //v tabulce M nastav na oznaceny vrchol hodnotu (-2)
                    M[V[c]] = -2;
                    d1++;
                    d3 = prev(c);
                    continue;
                }

            }

        }
        //vraci true, pokud je okoli vrcholu c na hranici nebo jiz oznacene
        private bool checkAvailability(int c)
        {
            // Swings around vertex V[c]: each step i = prev(O[i]) crosses into the next triangle
            // of the fan, where prev(i) is the corner at V[c]. It returns true on reaching a
            // boundary edge or the corner stored as M[V[c]] - 1, and false on getting back to c.
            // The only caller has already ensured that the right neighbour exists.
            int i = next(c);
            i = prev(O[i]);
            while (prev(i) != c)
            {
                if (O[i] == -1)
                {
                    return true;
                }
                i = prev(O[i]);
                if (prev(i) == M[V[c]] - 1)
                {
                    return true;
                }
            }
            return false;
        }
        //zabalovat overflow neni potreba, uz jsou pouzito % v tabulce
        private int next(int c)
        {
            // Cycles within a triangle, so corners 3, 4, 5 map to 4, 5, 3; prev runs the other
            // way.
            return c % 3 == 2 ? c - 2 : c + 1;
        }


        private int prev(int c)
        {
            return c % 3 == 0 ? c + 2 : c - 1;
        }

        //vrat index trojuhelniku
        private int tri(int c)
        {
            return c / 3;
        }
        //vrat index protejsiho rohu na leve strane
        private int left(int c)
        {
            // left and right give the corner across the edge opposite prev(c) or next(c), or -1 at
            // a boundary.
            return O[prev(c)];
        }
        //vrat index protejsiho rohu na prave strane
        private int right(int c)
        {
            return O[next(c)];
        }

        public int getNumOfComponents()
        {
            return numOfComponents;
        }

        public string getCLERS()
        {
            // Only the part of CLERS that holds symbols.
            return new string(CLERS, 0, lastTriangle);
        }

        public int[] getHandles()
        {
            // Copied in insertion order, so consecutive entries form the stored pairs.
            int[] handles1 = new int[handles.Count];

            int i = 0;
            foreach (int h in handles)
            {
                handles1[i] = h;
                i++;
            }
            return handles1;
        }
        public int[] getHoles()
        {
            int[] holes1 = new int[holes.Count];

            int i = 0;
            foreach (int h in holes)
            {
                holes1[i] = h;
                i++;
            }
            return holes1;
        }
        public int[] getHoleStarts()
        {
            int[] holeSt1 = new int[holeStartingComponents.Count];

            int i = 0;
            foreach (int h in holeStartingComponents)
            {
                holeSt1[i] = h;
                i++;
            }
            return holeSt1;
        }

        public int[] getVisitedTriangles()
        {
            // Empties visitedTriangles while copying, so a second call returns an empty array
            // until Run is called again.
            int[] vt = new int[visitedTriangles.Count];
            for (int i = 0; i < vt.Length; i++)
            {
                vt[i] = visitedTriangles.First.Value;
                visitedTriangles.RemoveFirst();
            }

            return vt;
        }


        public int[] getO()
        {
            // Returns the internal array itself, so any change by the caller also changes this
            // compressor's table.
            return O;
        }

        public int[] getV()
        {
            return V;
        }
    }
}
