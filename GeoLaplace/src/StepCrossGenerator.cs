using System;
using System.Globalization;
using System.IO;

namespace GeoLaplace
{
    /// <summary>
    /// Searches the parameters B, QB and QC of CompressorDeltaIxritoGeometrical. From the start
    /// point it evaluates the cross of neighbours (each parameter one step up) and moves to the
    /// one with the largest fall in STED distortion per bit added, until the target rate is met
    /// or no neighbour is left.
    /// </summary>
    public class StepCrossGenerator
    {
        /// <summary>
        /// Ranges as "start:step:end" for B, QB and QC.
        /// </summary>
        public string RangeB { get; set; }
        public string RangeQB { get; set; }
        public string RangeQC { get; set; }

        public bool UseTargetRate { get; set; }

        /// <summary>
        /// Bits per frame and vertex, as CompressorDeltaIxritoGeometrical.bpfv counts them.
        /// </summary>
        public double TargetRate { get; set; }

        /// <summary>
        /// When set, the search returns the first point whose rate reaches the target; otherwise
        /// the last point whose rate stays under it.
        /// </summary>
        public bool Upwards { get; set; }

        private double[] start = new double[3];
        private double[] step = new double[3];
        private double[] end = new double[3];

        public void ParseRanges()
        {
            string[] ranges = { RangeB, RangeQB, RangeQC };
            for (int i = 0; i < 3; i++)
            {
                string[] parts = ranges[i].Split(':');
                start[i] = double.Parse(parts[0], CultureInfo.InvariantCulture);
                step[i] = double.Parse(parts[1], CultureInfo.InvariantCulture);
                end[i] = double.Parse(parts[2], CultureInfo.InvariantCulture);
            }
        }

        public double[] Execute(CompressorDeltaIxritoGeometrical cmpr, TriangleMesh[] input)
        {
            // the PCA basis has 3 vectors per frame, so B cannot go past that
            double[] limit = { Math.Min(end[0], 3 * input.Length), end[1], end[2] };
            double[] current = (double[])start.Clone();
            current[0] = Math.Min(current[0], limit[0]);
            double rate, distortion;
            Evaluate(cmpr, input, current, out rate, out distortion);
            if (UseTargetRate && (Upwards ? rate >= TargetRate : rate > TargetRate))
                return current;

            while (true)
            {
                double[] best = null;
                double bestRate = 0, bestDistortion = 0, bestScore = double.NegativeInfinity;
                for (int i = 0; i < 3; i++)
                {
                    double[] candidate = (double[])current.Clone();
                    candidate[i] += step[i];
                    if (candidate[i] > limit[i])
                        continue;
                    double r, d;
                    Evaluate(cmpr, input, candidate, out r, out d);
                    double score = r - rate <= 0 ? double.PositiveInfinity : (distortion - d) / (r - rate);
                    if (best == null || score > bestScore)
                    {
                        best = candidate;
                        bestRate = r;
                        bestDistortion = d;
                        bestScore = score;
                    }
                }
                if (best == null)
                    return current;
                Console.WriteLine("B:{0} QB:{1} QC:{2} rate:{3} distortion:{4}", best[0], best[1], best[2], bestRate, bestDistortion);
                if (UseTargetRate && !Upwards && bestRate > TargetRate)
                    return current;
                current = best;
                rate = bestRate;
                distortion = bestDistortion;
                if (UseTargetRate && Upwards && rate >= TargetRate)
                    return current;
            }
        }

        private static void Evaluate(CompressorDeltaIxritoGeometrical cmpr, TriangleMesh[] input, double[] p, out double rate, out double distortion)
        {
            cmpr.Execute(input, p, new MemoryStream());
            rate = cmpr.bpfv;
            distortion = new STEDComparer().GetDistortion(input, cmpr.result);
        }
    }
}
