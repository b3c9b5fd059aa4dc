/*
 * Checks MCCPacket, the old-protocol frame, through two entry points that must agree. Parse
 * returns a packet flagged IsInvalid, and Decode fills an instance and returns an empty string on
 * success or the failure reason. Data frames end with a checked byte and a closing EOT, while ACK
 * and NAK use a five-byte short form. The CRC check can be switched off by the CheckCRC app
 * setting.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using MelbeMex.Transport.GenericProtocol.OldProtocol;
using Xunit;

namespace MelbeMex.Transport.GenericProtocol.Tests
{
    public class OldProtocolTests
    {
        private static byte[] SampleData()
        {
            return new MCCPacket(new byte[] { 10, 20, 30 }, 2, 3) { UnitId = 0x1234, SequenceNumber = 7 }.ToByteArray();
        }

        [Fact]
        public void DataPacketParsesAndDecodes()
        {
            var bytes = SampleData();
            Assert.Equal(16, bytes.Length);
            // The frame starts with SOH (1) and the type byte 0x44, then carries unit id 0x1234
            // high byte first and sequence 7; the three payload bytes end this 13-byte prefix.
            Assert.Equal(new byte[] { 1, 0x44, 0x12, 0x34, 7, 0, 3, 2, 3, 0, 10, 20, 30 }, bytes.Take(13).ToArray());
            // The last byte, index 15, is EOT (4); byte 14 is covered by the CRC check, as the
            // failure cases show.
            Assert.Equal(4, bytes[15]);

            var parsed = MCCPacket.Parse(bytes);
            var decoded = new MCCPacket();
            // An empty string from Decode means the frame was accepted.
            Assert.Equal("", decoded.Decode(bytes));
            foreach (var packet in new[] { parsed, decoded })
            {
                Assert.Equal(MccPacketType.Data, packet.PacketType);
                Assert.Equal(0x1234, packet.UnitId);
                Assert.Equal(7, packet.SequenceNumber);
                Assert.Equal(2, packet.PacketNumber);
                Assert.Equal(3, packet.PacketTotal);
                Assert.Equal(new byte[] { 10, 20, 30 }, packet.Payload);
            }
            Assert.False(parsed.IsInvalid);
        }

        [Fact]
        public void AckAndNakUseTheShortForm()
        {
            var ack = new MCCPacket { cMessageType = MCCPacket.ACK, UnitId = 0x0102, SequenceNumber = 3 }.ToByteArray();
            var nak = new MCCPacket { cMessageType = MCCPacket.NAK, UnitId = 0x0102, SequenceNumber = 3 }.ToByteArray();

            // The short form is SOH, then the type byte (0xAC for ACK, 0xFF for NAK), then the
            // unit id high byte first and the sequence number, with no payload, check byte or EOT.
            Assert.Equal(new byte[] { 1, 0xAC, 1, 2, 3 }, ack);
            Assert.Equal(new byte[] { 1, 0xFF, 1, 2, 3 }, nak);
            Assert.Equal(MccPacketType.Ack, MCCPacket.Parse(ack).PacketType);
            Assert.Equal(MccPacketType.Nack, MCCPacket.Parse(nak).PacketType);
            Assert.Equal(0x0102, MCCPacket.Parse(nak).UnitId);
        }

        [Theory]
        [InlineData("null", "Source byte array was null")]
        [InlineData("", "Byte array was Zero-length")]
        [InlineData("02", "Packet does not begin with SOH")]
        [InlineData("long", "Packet too long")]
        [InlineData("0144123407", "Packet too short")]
        [InlineData("01441234070003020300", "Packet too short")]
        [InlineData("eot", "Packet does not end with EOT")]
        [InlineData("crc", "CRC Check failed")]
        public void FailureReasons(string input, string reason)
        {
            byte[] bytes;
            switch (input)
            {
                case "null": bytes = null; break;
                case "long": bytes = new byte[MCCPacket.MaxTotalLength + 1]; bytes[0] = 1; break;
                case "eot": bytes = SampleData(); bytes[15] = 5; break;
                case "crc": bytes = SampleData(); bytes[14]++; break;
                // The two hex cases are a five-byte data header and a ten-byte header with no
                // payload, and both are rejected as too short.
                default: bytes = Convert.FromHexString(input); break;
            }

            Assert.True(MCCPacket.Parse(bytes).IsInvalid);
            // Parse and Decode must reject the same bytes, and Decode's message names the reason.
            Assert.StartsWith(reason, new MCCPacket().Decode(bytes));
        }

        [Fact]
        public void CheckCrcSettingFalseTurnsSumCheckOff()
        {
            var bytes = SampleData();
            bytes[14]++;
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The setting goes into this test process's own exe config file and is removed in
            // finally, so later code sees the default again.
            config.AppSettings.Settings.Add("CheckCRC", "false");
            config.Save();
            try
            {
                ReadCheckCrcSettingAgain();
                Assert.False(MCCPacket.CheckCRC);
                Assert.False(MCCPacket.Parse(bytes).IsInvalid);
            }
            finally
            {
                config.AppSettings.Settings.Remove("CheckCRC");
                config.Save();
                ReadCheckCrcSettingAgain();
            }
            // With the setting removed, CRC checking is on again and the same corrupted frame is
            // rejected.
            Assert.True(MCCPacket.CheckCRC);
            Assert.True(MCCPacket.Parse(bytes).IsInvalid);
        }

        // MCCPacket reads the setting once per process; clear what it kept so the test can change it
        private static void ReadCheckCrcSettingAgain()
        {
            // RefreshSection drops ConfigurationManager's cached appSettings, so the saved file is
            // read again.
            ConfigurationManager.RefreshSection("appSettings");
            typeof(MCCPacket).GetField("bCheckCRC", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            typeof(MCCPacket).GetField("bCheckedCRCSetting", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }
    }
}
