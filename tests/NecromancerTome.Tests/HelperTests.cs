/*
 * Checks the binary helpers byte by byte. One test covers the cinerarium writer's header and its
 * count-prefixed int lists. The others cover the spatial vault blob framing: a framed payload must
 * round-trip, and a damaged block must come back as null with the reader rewound.
 */
using System.IO;
using Xunit;

namespace NecromancerTome.Tests
{
    public class HelperTests
    {
        [Fact]
        public void CinerariumWriteHelperWritesVersionSkullZoneThenCountPrefixedInts()
        {
            MemoryStream ms = new MemoryStream();
            using (PooledBinaryWriter bw = new PooledBinaryWriter(ms))
            {
                // The header is one byte followed by two booleans, and the reads below expect
                // exactly that order, so changing the field order breaks every reader of this
                // format.
                CinerariumWriteHelper.Write(bw, 6, true, false);
                CinerariumWriteHelper.WriteInts(bw, new[] { 7, -1 });
                // An empty array still writes its count, so the stream ends with a lone 0 after 2,
                // 7, -1, and the final position check shows nothing else follows.
                CinerariumWriteHelper.WriteInts(bw, new int[0]);
            }
            ms.Position = 0;
            using PooledBinaryReader br = new PooledBinaryReader(ms);
            Assert.Equal(6, br.ReadByte());
            Assert.True(br.ReadBoolean());
            Assert.False(br.ReadBoolean());
            Assert.Equal(2, br.ReadInt32());
            Assert.Equal(7, br.ReadInt32());
            Assert.Equal(-1, br.ReadInt32());
            Assert.Equal(0, br.ReadInt32());
            Assert.Equal(ms.Length, ms.Position);
        }

        /// <summary>
        /// Wraps the payload in the blob framing and rewinds the stream, so tests can read or copy
        /// it from offset 0.
        /// </summary>
        private static MemoryStream Framed(byte[] _payload)
        {
            MemoryStream ms = new MemoryStream();
            using (PooledBinaryWriter bw = new PooledBinaryWriter(ms)) SpatialVaultBlobIO.Write(bw, _payload);
            ms.Position = 0;
            return ms;
        }

        [Fact]
        public void SpatialVaultBlobRoundTripsItsPayload()
        {
            using PooledBinaryReader br = new PooledBinaryReader(Framed(new byte[] { 1, 2, 3 }));
            Assert.Equal(new byte[] { 1, 2, 3 }, SpatialVaultBlobIO.TryRead(br));
        }

        [Theory]
        [InlineData("short")]
        [InlineData("foreign")]
        [InlineData("cut")]
        public void SpatialVaultBlobRefusesBadBlocksAndRestoresThePosition(string _kind)
        {
            MemoryStream ms = Framed(new byte[] { 1, 2, 3, 4 });
            byte[] bytes = ms.ToArray();
            // Each case damages a framed four-byte payload: keeping only the first 10 bytes,
            // flipping every bit of the first byte, or dropping the last byte. In each case
            // TryRead must return null and leave the stream back at 0.
            if (_kind == "short") bytes = bytes[..10];
            if (_kind == "foreign") bytes[0] ^= 0xFF;
            if (_kind == "cut") bytes = bytes[..^1];
            MemoryStream bad = new MemoryStream(bytes) { Position = 0 };
            using PooledBinaryReader br = new PooledBinaryReader(bad);
            Assert.Null(SpatialVaultBlobIO.TryRead(br));
            Assert.Equal(0, bad.Position);
        }
    }
}
