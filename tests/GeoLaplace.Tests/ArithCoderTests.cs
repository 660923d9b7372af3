/*
 * Checks three things about ArithCoder's static encode and decode on integer blocks. Blocks must
 * round-trip through one stream. Each decode must stop exactly at the end of its own block, so
 * that later fields stay readable. A block made mostly of zeros must code compactly.
 */
using System;
using System.IO;
using Xunit;

namespace GeoLaplace.Tests
{
    public class ArithCoderTests
    {
        [Fact]
        public void MixedValuesWithExtremesAndEmptyArrayRoundTrip()
        {
            // Covers zero, small and large magnitudes and both int extremes, with MinValue + 1
            // right after MinValue and a repeated zero.
            int[] values = { 0, 1, -1, 7, -300, 65536, int.MaxValue, int.MinValue, int.MinValue + 1, 0, 3 };
            MemoryStream s = new MemoryStream();
            ArithCoder.encode(values, s);
            ArithCoder.encode(new int[0], s);
            s.Position = 0;
            Assert.Equal(values, ArithCoder.decode(s));
            Assert.Empty(ArithCoder.decode(s));
            // Both blocks must be consumed exactly: any byte read ahead or left unread would make
            // Position differ from Length.
            Assert.Equal(s.Length, s.Position);
        }

        [Fact]
        public void BlocksBackToBackLeaveTheStreamAtTheNextField()
        {
            Random random = new Random(3);
            int[] first = new int[500], second = new int[70];
            for (int i = 0; i < first.Length; i++)
                first[i] = random.Next(-40, 40);
            for (int i = 0; i < second.Length; i++)
                second[i] = random.Next();
            MemoryStream s = new MemoryStream();
            // The instance Encode and the static encode are both read back by the static decode,
            // so they must write the same block format.
            new ArithCoder(s).Encode(first);
            ArithCoder.encode(second, s);
            new BinaryWriter(s).Write(-12345);
            s.Position = 0;
            Assert.Equal(first, ArithCoder.decode(s));
            Assert.Equal(second, ArithCoder.decode(s));
            // The raw Int32 written after both blocks proves that the second decode leaves the
            // stream right at the next field.
            Assert.Equal(-12345, new BinaryReader(s).ReadInt32());
        }

        [Fact]
        public void SkewedBlockTakesFarLessThanFourBytesPerValue()
        {
            Random random = new Random(5);
            int[] values = new int[20000];
            for (int i = 0; i < values.Length; i++)
                values[i] = random.Next(10) < 8 ? 0 : random.Next(-2, 3);
            MemoryStream s = new MemoryStream();
            ArithCoder.encode(values, s);
            Assert.True(s.Length < values.Length / 2, "coded size " + s.Length);
        }
    }
}
