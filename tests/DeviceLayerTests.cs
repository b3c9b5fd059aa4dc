/*
 * Exercises DeviceLayer, which packs segments together with a unit id, type, version and flags
 * into one checked frame, and DeviceLayerPacketParser, which rebuilds such frames one byte at a
 * time. Decode failures surface as an outer exception with a fixed message, and the specific
 * reason is in its inner exception. Encrypted segment data stays unreadable until an
 * IDeviceLayerEncrypter is set. A keep-alive frame and its acknowledgement are told apart by the
 * value carried in UnitId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelbeMex.Transport.GenericProtocol;
using Xunit;

namespace MelbeMex.Transport.GenericProtocol.Tests
{
    public class DeviceLayerTests
    {
        /// <summary>
        /// Test encrypter that XORs every byte with the low byte of the unit id; because XOR undoes
        /// itself, decrypting is the same call.
        /// </summary>
        private class XorEncrypter : IDeviceLayerEncrypter
        {
            public byte[] EncryptData(int unitId, byte[] data)
            {
                return data.Select(b => (byte)(b ^ unitId)).ToArray();
            }

            public byte[] UnencryptData(int unitId, byte[] encrytedData)
            {
                return EncryptData(unitId, encrytedData);
            }
        }

        /// <summary>
        /// Builds two segments, the second without data, so that an empty segment has to survive
        /// the round trip.
        /// </summary>
        private static DeviceLayer SampleDevice(bool md5)
        {
            var device = new DeviceLayer { Type = 300, Version = 2, UnitId = 123456, Md5HashDeviceFlag = md5 };
            device.Segments = new List<SegmentLayer>
            {
                new SegmentLayer { Type = 151, Version = 1, Data = new byte[] { 5, 6, 7 } },
                new SegmentLayer { Type = 600, Version = 1 },
            };
            return device;
        }

        [Fact]
        public void SegmentsPackedInDeviceLayerDecodeBack()
        {
            var bytes = SampleDevice(true).GetBytes();

            var decoded = new DeviceLayer();
            // Decode returns the number of bytes it consumed, which here is the whole frame.
            Assert.Equal(bytes.Length, decoded.Decode(bytes));

            Assert.Equal(300, decoded.Type);
            Assert.Equal(2, decoded.Version);
            Assert.Equal(123456, decoded.UnitId);
            Assert.True(decoded.Md5HashDeviceFlag);
            Assert.False(decoded.EncryptedDataWithImeiKeyDeviceFlag);
            var segments = decoded.Segments;
            Assert.Equal(new[] { 151, 600 }, segments.Select(s => s.Type));
            Assert.Equal(new byte[] { 5, 6, 7 }, segments[0].Data);
            // A segment whose Data was never set decodes with an empty array, not null.
            Assert.Empty(segments[1].Data);
        }

        [Theory]
        [InlineData(0, "Segment start of packet is incorrect")]
        [InlineData(-1, "Checksum failed")]
        [InlineData(-2, "hash key is invalid")]
        [InlineData(-5, "packet is not long enough")]
        public void BadDeviceLayerThrows(int fromEnd, string reason)
        {
            var bytes = SampleDevice(true).GetBytes();
            if (fromEnd == -5)
            {
                // Cutting five bytes off the end makes Decode report a packet that is not long
                // enough.
                bytes = bytes.Take(bytes.Length - 5).ToArray();
            }
            else
            {
                // 0: start byte; -1: checksum; -2: last byte of the MD5 hash, with the checksum kept right
                int index = fromEnd == 0 ? 0 : bytes.Length + fromEnd;
                bytes[index]++;
                if (fromEnd == -2)
                {
                    bytes[bytes.Length - 1]++;
                }
            }

            // Every failure is wrapped in the same outer exception, so callers must read
            // InnerException to learn which check failed.
            var ex = Assert.Throws<Exception>(() => new DeviceLayer().Decode(bytes));
            Assert.Equal("Unable to read device layer", ex.Message);
            Assert.StartsWith(reason, ex.InnerException.Message);
        }

        [Fact]
        public void EncryptedSegmentsGoThroughEncrypter()
        {
            var segment = new SegmentLayer { Type = 151, Data = new byte[] { 5, 6, 7 } };
            var device = new DeviceLayer { UnitId = 0x5A, EncryptedDataWithImeiKeyDeviceFlag = true, Encrypter = new XorEncrypter() };
            device.Segments = new List<SegmentLayer> { segment };
            // With the encryption flag on, Data is expected to differ from the plain segment
            // bytes.
            Assert.NotEqual(segment.GetBytes(), device.Data);

            var decoded = new DeviceLayer();
            // Decoding succeeds without an encrypter; only reading or assigning Segments needs
            // one.
            decoded.Decode(device.GetBytes());
            var ex = Assert.Throws<Exception>(() => decoded.Segments);
            Assert.Equal("Data is encrypted, no IDeviceLayerEncrypter provided", ex.Message);
            ex = Assert.Throws<Exception>(() => decoded.Segments = new List<SegmentLayer>());
            Assert.Equal("Data is encrypted, no IDeviceLayerEncrypter provided", ex.Message);

            decoded.Encrypter = new XorEncrypter();
            // Once the encrypter is set, the same decoded frame yields the original three bytes.
            Assert.Equal(new byte[] { 5, 6, 7 }, Assert.Single(decoded.Segments).Data);
        }

        [Fact]
        public void KeepAlivePackets()
        {
            var keepAlive = new DeviceLayer();
            keepAlive.Decode(DeviceLayer.CreateKeepAlivePacket().GetBytes());
            var ack = new DeviceLayer();
            ack.Decode(DeviceLayer.CreateKeepAliveAckPacket().GetBytes());

            Assert.Equal(DeviceLayer.KEEP_ALIVE_TYPE, keepAlive.Type);
            // Both keep-alive frames share KEEP_ALIVE_TYPE and differ only in the value carried as
            // UnitId.
            Assert.Equal(DeviceLayer.KEEP_ALIVE_START, keepAlive.UnitId);
            Assert.Equal(DeviceLayer.KEEP_ALIVE_TYPE, ack.Type);
            Assert.Equal(DeviceLayer.KEEP_ALIVE_ACK, ack.UnitId);
            Assert.Empty(ack.Segments);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ParserGivesPacketsWithAndWithoutReset(bool md5)
        {
            var parser = new DeviceLayerPacketParser();
            var bytes = SampleDevice(md5).GetBytes();
            // Round 0 ends with Reset, while rounds 1 and 2 run back to back, which shows the
            // parser starts the next frame by itself after PacketReady.
            for (int round = 0; round < 3; round++)
            {
                for (int i = 0; i < bytes.Length - 1; i++)
                {
                    // Every byte before the last reports ReadingPacket, whether or not the frame
                    // carries an MD5 hash.
                    Assert.Equal(DeviceLayerPacketParser.AddByteResult.ReadingPacket, parser.AddByte(bytes[i]));
                }
                Assert.Equal(DeviceLayerPacketParser.AddByteResult.PacketReady, parser.AddByte(bytes[bytes.Length - 1]));
                Assert.Equal(123456, parser.LastPacket.UnitId);
                Assert.Equal(2, parser.LastPacket.Segments.Count);
                if (round == 0)
                {
                    parser.Reset();
                }
            }
        }

        [Fact]
        public void ParserReportsErrors()
        {
            var parser = new DeviceLayerPacketParser();
            // 0x10 is the segment start byte, and it is not accepted as the start of a device
            // frame.
            Assert.Equal(DeviceLayerPacketParser.AddByteResult.Error, parser.AddByte(0x10));
            Assert.StartsWith("Wrong Start of Packet byte", parser.LastError);

            var bytes = SampleDevice(false).GetBytes();
            bytes[bytes.Length - 1]++;
            parser.Reset();
            var result = DeviceLayerPacketParser.AddByteResult.ReadingPacket;
            foreach (var b in bytes)
            {
                // The loop keeps only the last result, which must be Error with a checksum reason.
                result = parser.AddByte(b);
            }
            Assert.Equal(DeviceLayerPacketParser.AddByteResult.Error, result);
            Assert.StartsWith("Checksum invalid", parser.LastError);
        }
    }
}
