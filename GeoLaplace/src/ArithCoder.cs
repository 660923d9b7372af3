using System;
using System.IO;

namespace GeoLaplace
{
    /**
     * Context based binary statistics
     */
    class ContextBinaryStats : IBinaryStats
    {
        private QuantizedStats[] stats;
        private int context;
        private int mask;

        /// <summary>
        /// Keeps one adaptive model per history of the last order bits, so 2^order models; order 3
        /// gives 8 models and mask 7.
        /// </summary>
        public ContextBinaryStats(int order)
        {
            // 2^order number of stats
            int tmpHalf = 1 << order;


            this.mask = tmpHalf - 1;
            stats = new QuantizedStats[tmpHalf];
            for (int i = 0; i < tmpHalf; i++)
            {
                stats[i] = new QuantizedStats();
            }
        }

        #region IBinaryStats Members

        public uint P0
        {
            get
            {
                return this.stats[context].P0;
            }
        }

        public uint P1
        {
            get
            {
                return this.stats[context].P1;
            }
        }

        public void UpdateBit(bool val)
        {
            // The model for the current history learns the bit first; the history then shifts
            // left, takes the new bit in the low position and drops bits above order.
            stats[context].UpdateBit(val);
            context *= 2;

            if (val)
                context++;

            context &= mask;
        }

        public void UpdateValue(int val)
        {
        }

        #endregion


    }


    class BinaryStats : IBinaryStats
    {

        /// <summary>
        /// Both counts start at one, so neither symbol ever has zero probability before any bit is
        /// seen.
        /// </summary>
        private uint p0 = 1;
        private uint p1 = 1;



        #region IBinaryStats Members

        public uint P0
        {
            get
            {
                return this.p0;
            }

            set
            {
                this.p0 = value;
            }
        }

        public uint P1
        {
            get
            {
                return this.p1;
            }

            set
            {
                this.p1 = value;
            }
        }

        public void UpdateBit(bool val)
        {
            if (val)
                p1++;
            else
                p0++;
        }

        public void UpdateValue(int val)
        {

        }


        /// <summary>
        /// Targets below p0 map to a zero bit and the rest to one, so the interval is split as [0,
        /// p0) for zero.
        /// </summary>
        public bool getBit(int target)
        {
            if (target < p0)
                return false;
            else
                return true;
        }

        #endregion
    }


    /// <summary>
    /// Adaptive binary range coder for int arrays. Each block is written as two little-endian
    /// Int32s, the value count and the coded byte length, followed by the coded bytes, so a
    /// block can sit between plain BinaryWriter fields and decode leaves the stream right after
    /// it.
    /// </summary>
    /// <remarks>
    /// A value is binarized as a nonzero flag, a sign bit, the bit length of the magnitude in
    /// unary and the magnitude bits below its leading one (Elias gamma). Every bit is coded with
    /// its own adaptive model, and every block starts from fresh models.
    /// </remarks>
    class ArithCoder
    {
        /// <summary>
        /// Magnitudes fit in 32 bits, so the leading one sits at bit 0..31.
        /// </summary>
        private const int MaxBitLength = 31;

        /// <summary>
        /// The range is renormalized to stay at or above 2^24.
        /// </summary>
        private const uint Top = 1u << 24;

        private const int HeaderSize = 8;

        private readonly Stream stream;

        // models
        private IBinaryStats nonZeroStats;
        private IBinaryStats signStats;
        private IBinaryStats[] lengthStats;
        private IBinaryStats[][] mantissaStats;

        // coder state; low holds 32 bits plus a carry bit while encoding
        private ulong low;
        private uint range;
        private uint code;
        private byte cache;
        private long cacheSize;
        private bool firstByte;

        // coded bytes: output while encoding, input while decoding
        private byte[] buffer;
        private int length;
        private int position;

        /// <summary>
        /// Nothing is written or read until Encode or decode is called, and the stream is never
        /// closed or flushed.
        /// </summary>
        public ArithCoder(Stream s)
        {
            this.stream = s;
        }

        /// <summary>
        /// Writes values as one block to the stream given in the constructor.
        /// </summary>
        public static void encode(int[] values, Stream s)
        {
            new ArithCoder(s).Encode(values);
        }

        /// <summary>
        /// Reads one block written by encode or Encode and leaves the stream right after it.
        /// </summary>
        public static int[] decode(Stream s)
        {
            return new ArithCoder(s).DecodeBlock();
        }

        /// <summary>
        /// Codes values and writes header and coded bytes in a single Write call.
        /// </summary>
        public void Encode(int[] values)
        {
            InitModels();

            // Room for the header plus about two bytes per value; grows when needed.
            this.buffer = new byte[HeaderSize + 16 + Math.Min(values.Length, 1 << 24) * 2];
            this.length = HeaderSize;
            this.low = 0;
            this.range = 0xFFFFFFFF;
            this.cache = 0;
            this.cacheSize = 1;
            this.firstByte = true;

            for (int i = 0; i < values.Length; i++)
            {
                EncodeValue(values[i]);
            }

            if (values.Length > 0)
                FinishEncoding();

            int codedLength = this.length - HeaderSize;
            WriteInt32(this.buffer, 0, values.Length);
            WriteInt32(this.buffer, 4, codedLength);
            this.stream.Write(this.buffer, 0, this.length);
            this.buffer = null;
        }

        private int[] DecodeBlock()
        {
            byte[] header = new byte[HeaderSize];
            ReadExactly(header, HeaderSize);
            int count = ReadInt32(header, 0);
            int codedLength = ReadInt32(header, 4);
            if (count < 0 || codedLength < 0)
                throw new InvalidDataException("Corrupt arithmetic coded block header.");

            this.buffer = new byte[codedLength];
            ReadExactly(this.buffer, codedLength);
            this.length = codedLength;
            this.position = 0;

            int[] values = new int[count];
            if (count == 0)
                return values;

            InitModels();
            this.range = 0xFFFFFFFF;
            this.code = 0;
            for (int i = 0; i < 4; i++)
            {
                this.code = (this.code << 8) | NextByte();
            }

            for (int i = 0; i < count; i++)
            {
                values[i] = DecodeValue();
            }

            this.buffer = null;
            return values;
        }

        #region Binarization

        private void InitModels()
        {
            this.nonZeroStats = new ContextBinaryStats(3);
            this.signStats = new ContextBinaryStats(2);
            this.lengthStats = new IBinaryStats[MaxBitLength];
            for (int i = 0; i < MaxBitLength; i++)
            {
                this.lengthStats[i] = new ContextBinaryStats(2);
            }

            // mantissaStats[n][j] codes bit j below the leading one of an n + 1 bit magnitude.
            this.mantissaStats = new IBinaryStats[MaxBitLength + 1][];
            for (int n = 0; n <= MaxBitLength; n++)
            {
                this.mantissaStats[n] = new IBinaryStats[n];
                for (int j = 0; j < n; j++)
                {
                    this.mantissaStats[n][j] = new QuantizedStats();
                }
            }
        }

        private void EncodeValue(int value)
        {
            EncodeBit(this.nonZeroStats, value != 0);
            if (value == 0)
                return;

            EncodeBit(this.signStats, value < 0);

            // As a long, the magnitude of int.MinValue is 2^31 and still fits a uint.
            uint magnitude = (uint)Math.Abs((long)value);
            int n = 0;
            while (n < MaxBitLength && (magnitude >> (n + 1)) != 0)
            {
                n++;
            }

            // Unary bit length: n ones, then a zero unless n is already the maximum.
            for (int i = 0; i < n; i++)
            {
                EncodeBit(this.lengthStats[i], true);
            }
            if (n < MaxBitLength)
                EncodeBit(this.lengthStats[n], false);

            IBinaryStats[] mantissa = this.mantissaStats[n];
            for (int j = 0; j < n; j++)
            {
                EncodeBit(mantissa[j], ((magnitude >> (n - 1 - j)) & 1) != 0);
            }
        }

        private int DecodeValue()
        {
            if (!DecodeBit(this.nonZeroStats))
                return 0;

            bool negative = DecodeBit(this.signStats);

            int n = 0;
            while (n < MaxBitLength && DecodeBit(this.lengthStats[n]))
            {
                n++;
            }

            IBinaryStats[] mantissa = this.mantissaStats[n];
            uint magnitude = 1;
            for (int j = 0; j < n; j++)
            {
                magnitude = (magnitude << 1) | (DecodeBit(mantissa[j]) ? 1u : 0u);
            }

            long value = negative ? -(long)magnitude : magnitude;
            return unchecked((int)value);
        }

        #endregion

        #region Range coder

        /// <summary>
        /// The split of the range: the models keep both counts above zero and P0 + P1 at most
        /// QuantizedStats' limit plus one increment, far below the 2^24 the range keeps.
        /// </summary>
        private static void GetSplit(IBinaryStats stats, out uint p0, out uint total)
        {
            p0 = stats.P0;
            total = stats.P0 + stats.P1;
        }

        /// <summary>
        /// Zero takes the lower P0 part of the range, one the rest.
        /// </summary>
        private void EncodeBit(IBinaryStats stats, bool bit)
        {
            uint p0, total;
            GetSplit(stats, out p0, out total);

            uint bound = (this.range / total) * p0;
            if (bit)
            {
                this.low += bound;
                this.range -= bound;
            }
            else
            {
                this.range = bound;
            }

            while (this.range < Top)
            {
                this.range <<= 8;
                ShiftLow();
            }

            stats.UpdateBit(bit);
        }

        private bool DecodeBit(IBinaryStats stats)
        {
            uint p0, total;
            GetSplit(stats, out p0, out total);

            // code < bound is the same as a target of code / (range / total) below P0.
            uint bound = (this.range / total) * p0;
            bool bit;
            if (this.code < bound)
            {
                this.range = bound;
                bit = false;
            }
            else
            {
                this.code -= bound;
                this.range -= bound;
                bit = true;
            }

            while (this.range < Top)
            {
                this.range <<= 8;
                this.code = (this.code << 8) | NextByte();
            }

            stats.UpdateBit(bit);
            return bit;
        }

        /// <summary>
        /// Moves the top byte of low out. A byte is held back while it is 0xFF, so a later carry
        /// can still be added to the held byte and turn the pending 0xFF bytes into zeros.
        /// </summary>
        private void ShiftLow()
        {
            if ((uint)this.low < 0xFF000000u || (this.low >> 32) != 0)
            {
                byte carry = (byte)(this.low >> 32);
                byte pending = this.cache;
                do
                {
                    // The first held byte is the initial zero; a carry never reaches it, and the
                    // decoder starts without it.
                    if (this.firstByte)
                        this.firstByte = false;
                    else
                        PutByte((byte)(pending + carry));
                    pending = 0xFF;
                }
                while (--this.cacheSize != 0);

                this.cache = (byte)(this.low >> 24);
            }

            this.cacheSize++;
            this.low = (this.low & 0x00FFFFFF) << 8;
        }

        /// <summary>
        /// Picks the value in [low, low + range) with the most trailing zero bits, writes it out
        /// and drops trailing zero bytes, which the decoder reads back as padding.
        /// </summary>
        private void FinishEncoding()
        {
            ulong high = this.low + this.range;
            for (int k = 32; k >= 0; k--)
            {
                ulong mask = (1UL << k) - 1;
                ulong v = (this.low + mask) & ~mask;
                if (v < high)
                {
                    this.low = v;
                    break;
                }
            }

            for (int i = 0; i < 5; i++)
            {
                ShiftLow();
            }

            while (this.length > HeaderSize && this.buffer[this.length - 1] == 0)
            {
                this.length--;
            }
        }

        private void PutByte(byte b)
        {
            if (this.length == this.buffer.Length)
            {
                byte[] larger = new byte[this.buffer.Length * 2];
                Buffer.BlockCopy(this.buffer, 0, larger, 0, this.length);
                this.buffer = larger;
            }

            this.buffer[this.length++] = b;
        }

        /// <summary>
        /// Past the coded bytes the decoder reads zeros, the bytes the encoder trimmed.
        /// </summary>
        private uint NextByte()
        {
            if (this.position < this.length)
                return this.buffer[this.position++];

            return 0;
        }

        #endregion

        #region Stream helpers

        /// <summary>
        /// Reads exactly count bytes, never more, so the stream ends up right after them.
        /// </summary>
        private void ReadExactly(byte[] target, int count)
        {
            int done = 0;
            while (done < count)
            {
                int read = this.stream.Read(target, done, count - done);
                if (read <= 0)
                    throw new EndOfStreamException("Arithmetic coded block is truncated.");
                done += read;
            }
        }

        /// <summary>
        /// Little-endian, the layout of BinaryWriter.Write(int).
        /// </summary>
        private static void WriteInt32(byte[] target, int offset, int value)
        {
            target[offset] = (byte)value;
            target[offset + 1] = (byte)(value >> 8);
            target[offset + 2] = (byte)(value >> 16);
            target[offset + 3] = (byte)(value >> 24);
        }

        private static int ReadInt32(byte[] source, int offset)
        {
            return source[offset]
                | (source[offset + 1] << 8)
                | (source[offset + 2] << 16)
                | (source[offset + 3] << 24);
        }

        #endregion
    }
}
