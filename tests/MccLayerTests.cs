/*
 * Checks MccLayer, the outer frame that carries an encoded DeviceLayer as its data, together with
 * unit id, sequence number, packet id, channel and part numbering. SplitMccPacket cuts one frame
 * into numbered parts using a size argument. ReformMccPacket merges the parts back and reads the
 * device layer again. It rejects a set with a missing part, a different packet id, a duplicate
 * number, or merged data that does not decode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MelbeMex.Transport.GenericProtocol.Tests
{
    public class MccLayerTests
    {
        private static MccLayer SampleMcc(int version)
        {
            var device = new DeviceLayer { UnitId = 77 };
            // Forty data bytes make the device layer larger than the split size of 20, so the
            // tests get more than two parts.
            device.Segments = new List<SegmentLayer> { new SegmentLayer { Type = 3, Data = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray() } };
            return new MccLayer { Type = MccLayer.DATA_TYPE, Version = version, UnitId = 77, SequenceNumber = 9, PacketId = 4, Channel = 2, DeviceLayer = device };
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void MccLayerDecodesInEachVersion(int version)
        {
            var parts = MccLayer.SplitMccPacket(SampleMcc(version), 20);
            // Part 2 is used so that PacketNumber and PacketTotal carry non-trivial values.
            var bytes = parts[1].GetBytes();

            var decoded = new MccLayer();
            Assert.Equal(bytes.Length, decoded.Decode(bytes));
            Assert.Equal(version, decoded.Version);
            Assert.Equal(77, decoded.UnitId);
            Assert.Equal(9, decoded.SequenceNumber);
            Assert.Equal(4, decoded.PacketId);
            Assert.Equal(2, decoded.PacketNumber);
            Assert.Equal(parts.Length, decoded.PacketTotal);
            Assert.Equal(2, decoded.Channel);
            // After decoding, the part's fragment of the device layer is exposed as Payload.
            Assert.Equal(parts[1].Data, decoded.Payload);
            Assert.Equal(MccPacketType.Data, decoded.PacketType);
        }

        [Fact]
        public void DeviceLayerPropertyWrapsAndUnwraps()
        {
            var decoded = new MccLayer();
            decoded.Decode(SampleMcc(3).ToByteArray);

            Assert.Equal(77, decoded.DeviceLayer.UnitId);
            Assert.Equal(40, decoded.DeviceLayer.Segments[0].Data.Length);
            // A single part holds only a fragment of the device layer, so its DeviceLayer is null
            // rather than throwing.
            Assert.Null(MccLayer.SplitMccPacket(decoded, 20)[0].DeviceLayer);
        }

        [Theory]
        [InlineData(MccLayer.ACK_TYPE, MccPacketType.Ack)]
        [InlineData(MccLayer.NACK_TYPE, MccPacketType.Nack)]
        [InlineData(MccLayer.KEEP_ALIVE_TYPE, MccPacketType.KeepAlive)]
        [InlineData(MccLayer.DATA_TYPE, MccPacketType.Data)]
        [InlineData(9, MccPacketType.Unknown)]
        public void PacketTypeFollowsType(int type, MccPacketType expected)
        {
            Assert.Equal(expected, new MccLayer { Type = type }.PacketType);
        }

        [Fact]
        public void SplitPartsReformInAnyOrder()
        {
            var mcc = SampleMcc(3);
            var parts = MccLayer.SplitMccPacket(mcc, 20);
            Assert.True(parts.Length > 2);
            // Part numbers run from 1 to the count, and each part records that count as
            // PacketTotal.
            Assert.Equal(Enumerable.Range(1, parts.Length), parts.Select(p => p.PacketNumber));
            Assert.All(parts, p => Assert.Equal(parts.Length, p.PacketTotal));

            // Parts are found by PacketNumber, so reversed input still joins the data in order;
            // the merged frame reports PacketTotal 1 and keeps the packet id.
            var reformed = MccLayer.ReformMccPacket(parts.Reverse().ToArray());

            Assert.Equal(mcc.Data, reformed.Data);
            Assert.Equal(1, reformed.PacketTotal);
            Assert.Equal(4, reformed.PacketId);
            Assert.Equal(77, reformed.DeviceLayer.UnitId);
        }

        [Fact]
        public void ReformRejectsBadParts()
        {
            var parts = MccLayer.SplitMccPacket(SampleMcc(3), 20);

            // Each fault is introduced alone and undone before the next, so each expected message
            // belongs to a single check.
            var ex = Assert.Throws<Exception>(() => MccLayer.ReformMccPacket(parts.Skip(1).ToArray()));
            Assert.StartsWith("Expecting " + parts.Length + " packets", ex.Message);

            parts[1].PacketId = 5;
            ex = Assert.Throws<Exception>(() => MccLayer.ReformMccPacket(parts));
            Assert.StartsWith("Expecting packet id 4", ex.Message);

            parts[1].PacketId = 4;
            parts[1].PacketNumber = 1;
            ex = Assert.Throws<Exception>(() => MccLayer.ReformMccPacket(parts));
            // Two parts numbered 1 keep the count right, but number 2 cannot be found.
            Assert.Equal("Can't find packet number 2 in the array", ex.Message);

            parts[1].PacketNumber = 2;
            parts[1].Data = new byte[] { 1 };
            ex = Assert.Throws<Exception>(() => MccLayer.ReformMccPacket(parts));
            // With the numbering valid again, only the one-byte data keeps the merged bytes from
            // decoding.
            Assert.Equal("Merged packet, data can't be read as a DeviceLayer", ex.Message);
        }
    }
}
