/*
 * Checks that MccPackets chooses the packet family by channel: -1 builds the old-protocol
 * MCCPacket and 0 builds MccLayer. DecodeMccPacket reads the bytes back into that same family,
 * with type, channel, unit id and sequence number intact.
 */
using MelbeMex.Transport.GenericProtocol.OldProtocol;
using Xunit;

namespace MelbeMex.Transport.GenericProtocol.Tests
{
    public class MccPacketsTests
    {
        [Theory]
        [InlineData(-1)]
        [InlineData(0)]
        public void FactoryPacketsDecodeBack(int channel)
        {
            var packets = new[]
            {
                MccPackets.CreateMccAckPacket(channel, 500, 11),
                MccPackets.CreateMccNackPacket(channel, 500, 12),
                MccPackets.CreateMccDataPacket(channel, 500, 13, new byte[] { 4, 5, 6 }, 1, 1),
            };
            var types = new[] { MccPacketType.Ack, MccPacketType.Nack, MccPacketType.Data };

            for (int i = 0; i < packets.Length; i++)
            {
                Assert.IsType(channel == -1 ? typeof(MCCPacket) : typeof(MccLayer), packets[i]);
                var decoded = MccPackets.DecodeMccPacket(packets[i].ToByteArray);
                Assert.IsType(packets[i].GetType(), decoded);
                Assert.Equal(types[i], decoded.PacketType);
                Assert.Equal(channel, decoded.Channel);
                Assert.Equal(500, decoded.UnitId);
                // Sequence numbers 11, 12 and 13 were given in array order, so 11 + i matches each
                // packet.
                Assert.Equal(11 + i, decoded.SequenceNumber);
            }
            Assert.Equal(new byte[] { 4, 5, 6 }, MccPackets.DecodeMccPacket(packets[2].ToByteArray).Payload);
        }
    }
}
