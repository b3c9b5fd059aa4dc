/*
 * Checks SegmentLayer, which carries a type, a version and data bytes inside a device layer, along
 * with its byte-at-a-time parser and the Ping and Pong segments. A segment frame opens with 0x10
 * and stores the type as a variable-length integer. Then come the version, the data length and the
 * data, and the frame closes with a one-byte sum of everything before it.
 */
using System;
using System.Linq;
using MelbeMex.Transport.GenericProtocol.Pings;
using Xunit;

namespace MelbeMex.Transport.GenericProtocol.Tests
{
    public class SegmentTests
    {
        private static byte[] SampleSegment()
        {
            return new SegmentLayer { Type = 200, Version = 2, Data = new byte[] { 9, 8, 7 } }.GetBytes();
        }

        [Fact]
        public void SegmentEncodesAndDecodes()
        {
            var bytes = SampleSegment();

            // 200 is written as 0xC8 0x01 in seven-bit groups: 72 with the continue flag, then 1 ×
            // 128. The 3 before the data is the data length.
            Assert.Equal(new byte[] { 0x10, 0xC8, 0x01, 2, 3, 9, 8, 7 }, bytes.Take(8).ToArray());
            // The checksum is the sum of the first eight bytes, truncated to one byte.
            Assert.Equal((byte)bytes.Take(8).Sum(b => b), bytes[8]);
            var decoded = new SegmentLayer();
            Assert.Equal(bytes.Length, decoded.Decode(bytes));
            Assert.Equal(200, decoded.Type);
            Assert.Equal(2, decoded.Version);
            Assert.Equal(new byte[] { 9, 8, 7 }, decoded.Data);
        }

        [Theory]
        [InlineData(0, 0x11, "Segment start of packet is incorrect")]
        [InlineData(8, 0x00, "Checksum failed")]
        [InlineData(6, 0x00, "packet is not long enough")]
        public void BadSegmentThrows(int index, byte value, string reason)
        {
            var bytes = SampleSegment();
            if (index == 6)
            {
                // Six bytes end before the data does, so the length check fails.
                bytes = bytes.Take(6).ToArray();
            }
            else
            {
                bytes[index] = value;
            }

            var ex = Assert.Throws<Exception>(() => new SegmentLayer().Decode(bytes));
            // As with the device layer, the specific reason is in the inner exception.
            Assert.Equal("Unable to read segment", ex.Message);
            Assert.StartsWith(reason, ex.InnerException.Message);
        }

        [Fact]
        public void ParserGivesPacketsWithAndWithoutReset()
        {
            var parser = new SegmentLayerPacketParser();
            var bytes = SampleSegment();
            // Round 0 ends with Reset; the later rounds show the parser restarts on its own after
            // PacketReady.
            for (int round = 0; round < 3; round++)
            {
                for (int i = 0; i < bytes.Length - 1; i++)
                {
                    Assert.Equal(SegmentLayerPacketParser.AddByteResult.ReadingPacket, parser.AddByte(bytes[i]));
                }
                Assert.Equal(SegmentLayerPacketParser.AddByteResult.PacketReady, parser.AddByte(bytes[bytes.Length - 1]));
                Assert.Equal(200, parser.LastPacket.Type);
                Assert.Equal(new byte[] { 9, 8, 7 }, parser.LastPacket.Data);
                if (round == 0)
                {
                    parser.Reset();
                }
            }
        }

        [Fact]
        public void ParserReportsErrors()
        {
            var parser = new SegmentLayerPacketParser();
            // 0x02 is not the 0x10 segment start byte, so the very first byte fails.
            Assert.Equal(SegmentLayerPacketParser.AddByteResult.Error, parser.AddByte(0x02));
            Assert.StartsWith("Wrong Start of Packet byte", parser.LastError);

            var bytes = SampleSegment();
            bytes[bytes.Length - 1]++;
            parser.Reset();
            var result = SegmentLayerPacketParser.AddByteResult.ReadingPacket;
            foreach (var b in bytes)
            {
                result = parser.AddByte(b);
            }
            Assert.Equal(SegmentLayerPacketParser.AddByteResult.Error, result);
            Assert.StartsWith("Checksum invalid", parser.LastError);
        }

        [Fact]
        public void PingAndPongAreSentWithoutData()
        {
            var ping = new SegmentLayer();
            // Data is set to one byte, yet both decoded segments come back empty, because Ping and
            // Pong are written without data.
            ping.Decode(new PingSegment { Data = new byte[] { 1 } }.GetBytes());
            var pong = new SegmentLayer();
            pong.Decode(new PongSegment { Data = new byte[] { 1 } }.GetBytes());

            Assert.Equal(551, new PingSegment(ping).Type);
            Assert.Empty(ping.Data);
            Assert.Equal(552, new PongSegment(pong).Type);
            Assert.Empty(pong.Data);
            // Each wrapper constructor checks the segment type and throws when given the other
            // kind.
            Assert.Throws<Exception>(() => new PingSegment(pong));
            Assert.Throws<Exception>(() => new PongSegment(ping));
        }
    }
}
