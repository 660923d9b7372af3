/*
 * Rebuilds a triangle list from a stream with EdgebreakerTopologyDecompressor, drops the triangles
 * it reports as invisible and renumbers the remaining vertex ids densely in order of first
 * appearance. It then runs an EdgebreakerCompressor over the result so that the event handlers set
 * on this object fire for the rebuilt mesh. The handlers are copied to that compressor at the
 * start of each Run, so handlers assigned later only take effect on the next Run. The compressor's
 * OutputStream is never set here, so the replay writes nothing.
 */
using System;
using System.Collections.Generic;

namespace GeoLaplace
{
    public class EdgebreakerDecompressor
    {
        private EdgebreakerTopologyDecompressor topDecompr;
        /// <summary>
        /// Used to replay the traversal and raise events; getV reads its corner table.
        /// </summary>
        private EdgebreakerCompressor topCompr;

        public EventHandler firstTriangleEventHandler;

        public EventHandler newVectorEventHandler;

        public EventHandler C_EventHandler;

        public EventHandler L_EventHandler;

        public EventHandler E_EventHandler;

        public EventHandler R_EventHandler;

        public EventHandler S_EventHandler;

        public EventHandler progressEventHandler;

        private System.IO.Stream inputStream;

        public System.IO.Stream InputStream
        {
            get { return inputStream; }
            set { inputStream = value; }
        }        

        public EdgebreakerDecompressor()
        {            
            topDecompr = new EdgebreakerTopologyDecompressor();
            topCompr = new EdgebreakerCompressor();
        }
        
        /// <summary>
        /// Throws if no readable stream is set; it returns the renumbered triangles, and the same
        /// array is handed to topCompr.Run.
        /// </summary>
        public Triangle[] Run()
        {
            topDecompr.InputStream = inputStream;
            topCompr.progressEventHandler = this.progressEventHandler;
            topCompr.newVectorEventHandler = this.newVectorEventHandler;
            topCompr.C_EventHandler = this.C_EventHandler;
            topCompr.L_EventHandler = this.L_EventHandler;
            topCompr.E_EventHandler = this.E_EventHandler;
            topCompr.R_EventHandler = this.R_EventHandler;
            topCompr.S_EventHandler = this.S_EventHandler;
            topCompr.firstTriangleEventHandler = this.firstTriangleEventHandler;
            if (inputStream == null || (!inputStream.CanRead))
            {
                throw new Exception("Can't read data! Input stream missing!");
            }
            topDecompr.Run();            
            int[] ver = topDecompr.getV();

            //get rid of virtual triangles
            LinkedList<Triangle> val = new LinkedList<Triangle>();
            int[] inv = topDecompr.getInvisibleTriangles();
            bool[] checkV = new bool[ver.Length / 3];
            // Triangles whose index appears in the invisible list are left out.
            foreach (int i in inv) checkV[i] = true;
            int deg = 0;
            for (int i = 0; i < ver.Length / 3; i++)
            {
                if (checkV[i]) continue;
                Triangle n = new Triangle(ver[3 * i], ver[3 * i + 1], ver[3 * i + 2]);
                val.AddLast(n);
                if (ver[3 * i] > deg) deg = ver[3 * i];
                if (ver[3 * i + 1] > deg) deg = ver[3 * i + 1];
                if (ver[3 * i + 2] > deg) deg = ver[3 * i + 2];
            }
            // deg is the largest surviving vertex id, so degree bounds every new id: surviving ids
            // 0, 5 and 7 give degree 8 and new ids 0 to 2.
            int degree = deg + 1; //deg degree; between 0..deg inclusive
            Dictionary<int, int> mapV = new Dictionary<int, int>();
            int ind = 0;
            // New ids are handed out as 0, 1, 2 and so on in V1, V2, V3 order through the
            // triangles in list order.
            foreach (Triangle n in val)
            {
                if (!mapV.ContainsKey(n.V1))
                {
                    mapV.Add(n.V1, ind);
                    ind++;
                }
                if (!mapV.ContainsKey(n.V2))
                {
                    mapV.Add(n.V2, ind);
                    ind++;
                }
                if (!mapV.ContainsKey(n.V3))
                {
                    mapV.Add(n.V3, ind);
                    ind++;
                }
            }
            Triangle[] ret = new Triangle[val.Count];
            int q = 0;
            foreach (Triangle nt in val)
            {
                Triangle ntt = new Triangle();
                ntt.V1 = mapV[nt.V1];
                ntt.V2 = mapV[nt.V2];
                ntt.V3 = mapV[nt.V3];
                ret[q] = ntt;
                q++;
            }
            // Replays compression over the rebuilt mesh to raise the events; degree sizes its
            // vertex marks.
            topCompr.Run(ret, degree);
            return ret;
        }

        /// <summary>
        /// Same pipeline as Run(), but it does not check the stream first, tests hidden triangles
        /// with List.Contains and renumbers through a list.
        /// </summary>
        public Triangle[] Run(char[] clers, int numOfComponents, int[] holes, int[] holeStarts, int[] handles)
        {            
            topDecompr.InputStream = inputStream;

            //pripoj funkce pro eventy
            topCompr.progressEventHandler = this.progressEventHandler;
            topCompr.newVectorEventHandler = this.newVectorEventHandler;
            topCompr.C_EventHandler = this.C_EventHandler;
            topCompr.L_EventHandler = this.L_EventHandler;
            topCompr.E_EventHandler = this.E_EventHandler;
            topCompr.R_EventHandler = this.R_EventHandler;
            topCompr.S_EventHandler = this.S_EventHandler;
            topCompr.firstTriangleEventHandler = this.firstTriangleEventHandler; 

            //dekompresuj
            topDecompr.Run();
                        
            int[] ver = topDecompr.getV();

            //get rid of virtual triangles
            LinkedList<Triangle> val = new LinkedList<Triangle>();
            List<int> iv = new List<int>(topDecompr.getInvisibleTriangles());
            int deg = 0;
            for (int i = 0; i < ver.Length / 3; i++)
            {
                if (iv.Contains(i)) continue;
                Triangle n = new Triangle(ver[3 * i], ver[3 * i + 1], ver[3 * i + 2]);
                val.AddLast(n);
                if (ver[3 * i] > deg) deg = ver[3 * i];                
                if (ver[3 * i + 1] > deg) deg = ver[3 * i + 1];
                if (ver[3 * i + 2] > deg) deg = ver[3 * i + 2];
            }
            int degree = deg + 1; //deg degree; between 0..deg inclusive
            List<int> newV = new List<int>();
            foreach (Triangle n in val)
            {
                if (!newV.Contains(n.V1)) newV.Add(n.V1);
                if (!newV.Contains(n.V2)) newV.Add(n.V2);
                if (!newV.Contains(n.V3)) newV.Add(n.V3);
            }
            
            List<Triangle> nc = new List<Triangle>();
            Triangle ntt;
            foreach (Triangle nt in val)
            {
                ntt = new Triangle();
                // Each id enters newV only once, so LastIndexOf returns its first-appearance
                // position, the same numbering as the dictionary in Run().
                ntt.V1 = newV.LastIndexOf(nt.V1);
                ntt.V2 = newV.LastIndexOf(nt.V2);
                ntt.V3 = newV.LastIndexOf(nt.V3);                
                nc.Add(ntt);
                
                
            }
            Triangle[] ret = new Triangle[val.Count];
            for (int p = 0; p < val.Count; p++)
            {
                ret[p] = nc[p];
            }
                        
            topCompr.Run(ret, degree);
            return ret;
        }

        public int[] getInvisibleTriangles()
        {
            if (topDecompr != null)
            {
                return topDecompr.getInvisibleTriangles();
            }
            return null;
        }

        public int[] getV()
        {
            // The corner table from the replay compression of the last Run, not from the topology
            // decompressor.
            return topCompr.getV();
        }
    }
}
