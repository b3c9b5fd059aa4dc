/*
 * Checks the BaseLayer field encoders. Each Write call appends one field to a stream, and the
 * matching Read call takes it back from a byte array while advancing a shared index, so fields
 * must be read in the order they were written. The tests pin the variable-length integer bytes,
 * the six-byte date markers and the signed coordinate scale.
 */
using System;
using System.IO;
using Xunit;

namespace MelbeMex.Transport.GenericProtocol.Tests
{
    public class BaseLayerTests
    {
        [Fact]
        public void FieldsWrittenReadBack()
        {
            var date = new DateTime(2024, 3, 5, 13, 45, 59);
            var stream = new MemoryStream();
            BaseLayer.WriteMoreFlag(stream, 300);
            BaseLayer.Write2ByteInteger(stream, -2);
            BaseLayer.Write4ByteInteger(stream, -70000);
            BaseLayer.Write4ByteUInteger(stream, 4000000000);
            BaseLayer.WriteDateTime(stream, date);
            BaseLayer.WriteString(stream, "Depot 4", 0);
            BaseLayer.WriteCoordinate(stream, 51.5);
            BaseLayer.WriteBool(stream, true);
            BaseLayer.WriteFloat(stream, 2.5f);
            var copy = new MemoryStream();
            // The copy must hold every written byte in order, because the reads below have to end
            // exactly at data.Length.
            BaseLayer.CopyStream(stream, copy, 4);
            var data = copy.ToArray();

            int i = 0;
            Assert.Equal(300, BaseLayer.ReadMoreFlag(data, ref i));
            Assert.Equal(-2, BaseLayer.Read2ByteInteger(data, ref i));
            Assert.Equal(-70000, BaseLayer.Read4ByteInteger(data, ref i));
            Assert.Equal(4000000000, BaseLayer.Read4ByteUInteger(data, ref i));
            Assert.Equal(date, BaseLayer.ReadDateTime(data, ref i));
            Assert.Equal("Depot 4", BaseLayer.ReadString(data, ref i, 0));
            Assert.Equal(51.5, BaseLayer.ReadCoordinate(data, ref i), 6);
            Assert.True(BaseLayer.ReadBool(data, ref i));
            Assert.Equal(2.5f, BaseLayer.ReadFloat(data, ref i));
            // Proves each reader consumes exactly the bytes its writer produced; any size mismatch
            // would leave i short of the end or past it.
            Assert.Equal(data.Length, i);
        }

        /// <summary>
        /// Seven value bits per byte, lowest group first, with 0x80 marking that another byte
        /// follows. For example, 16383 is 0xFF (127 plus the flag) then 0x7F, giving 127 + 127 ×
        /// 128.
        /// </summary>
        [Theory]
        [InlineData(127, new byte[] { 0x7F })]
        [InlineData(128, new byte[] { 0x80, 0x01 })]
        [InlineData(16383, new byte[] { 0xFF, 0x7F })]
        [InlineData(16384, new byte[] { 0x80, 0x80, 0x01 })]
        public void MoreFlagUsesSevenBitsPerByte(int value, byte[] expected)
        {
            var stream = new MemoryStream();
            // WriteMoreFlag returns how many bytes it wrote.
            Assert.Equal(expected.Length, BaseLayer.WriteMoreFlag(stream, value));
            Assert.Equal(expected, stream.ToArray());
            int i = 0;
            Assert.Equal(value, BaseLayer.ReadMoreFlag(expected, ref i));
        }

        [Fact]
        public void DateMarkersAndNegativeCoordinate()
        {
            var stream = new MemoryStream();
            BaseLayer.WriteDateTime(stream, DateTime.MinValue);
            BaseLayer.WriteDateTime(stream, DateTime.MaxValue);
            BaseLayer.WriteCoordinate(stream, -1.5);
            var data = stream.ToArray();

            // A date takes six bytes: DateTime.MinValue is written as all zeros and MaxValue as
            // all 0xFF, and both read back as the same values.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, data[..12]);
            // A coordinate takes four bytes: the magnitude 1.5 is scaled by 600000 to 900000, and
            // the 0x10000000 bit marks it negative.
            Assert.Equal(0x10000000u + 900000u, BitConverter.ToUInt32(data, 12));
            int i = 0;
            Assert.Equal(DateTime.MinValue, BaseLayer.ReadDateTime(data, ref i));
            Assert.Equal(DateTime.MaxValue, BaseLayer.ReadDateTime(data, ref i));
            Assert.Equal(-1.5, BaseLayer.ReadCoordinate(data, ref i), 6);
        }
    }
}
