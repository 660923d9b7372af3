/*
 * Uniform scalar quantiser: Quantize maps a value to the nearest integer multiple of Delta, and
 * Restore multiplies back. Only Delta is serialised.
 */
using System;

namespace GeoLaplace
{
    public class UniformQuantizer : IQuantizer
    {
        public double Delta
        {
            get { return delta; }
        }

        private double delta = 1;
        private double invDelta;

        public UniformQuantizer(double delta)
        {
            this.delta = delta;
            this.invDelta = 1 / delta;
        }

        public void Serialize(System.IO.Stream s)
        {
            System.IO.BinaryWriter bw = new System.IO.BinaryWriter(s);
            bw.Write(delta);
        }

        public void Deserialize(System.IO.Stream s)
        {
            System.IO.BinaryReader br = new System.IO.BinaryReader(s);
            delta = br.ReadDouble();
            // invDelta is recomputed because Quantize multiplies by it.
            invDelta = 1 / delta;
        }

        public int Quantize(double v)
        {
            // Math.Round rounds halves to even: with Delta 0.5, v = 1.25 gives 2.5 → 2 (restored
            // 1.0), and v = 1.3 gives 3 (restored 1.5).
            int res =  (int)Math.Round(v * invDelta);
            return res;
        }

        public double Restore(int q)
        {
            double res = q * delta;
            return res;
        }

        public double QR(double v)
        {
            return Restore(Quantize(v));
        }
    }
}
