/*
 * Serialises and parses one segment: a start byte, a type, a version byte, a data length, the data
 * and a one-byte checksum. GetBytes and Decode rely on BaseLayer helpers for the start byte, the
 * Type and Length fields and the checksum. Both must agree with those helpers and with
 * SegmentLayerPacketParser, which reads the same layout one byte at a time.
 */
using log4net;
using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol
{
    public class SegmentLayer : BaseLayer
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(SegmentLayer));

        public SegmentLayer()
            : base(16)
        {
        }

        /// <summary>
        /// The checksum is computed over every byte written before it, from the start byte through
        /// the data. Length sets both the length field and how many Data bytes are written.
        /// </summary>
        public override byte[] GetBytes()
        {
            using (var stream = new MemoryStream())
            {
                stream.WriteByte(StartOfPacket);
                WriteMoreFlag(stream, Type);
                stream.WriteByte((byte)Version);
                WriteMoreFlag(stream, Length);
                if(Data != null)
                    stream.Write(Data, 0, Length);
                var dataArray = stream.ToArray();
                var checkSum = CalculateCheckSum(dataArray, 0, dataArray.Length);
                stream.WriteByte(checkSum);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Returns the index just past the checksum, which is the number of bytes consumed; any
        /// bytes after it are left unread.
        /// </summary>
        public override int Decode(byte[] payload)
        {
            try
            {
                var dataStart = 0;

                // Check the start of packet is correct
                if (payload[dataStart++] != StartOfPacket)
                {
                    throw new Exception("Segment start of packet is incorrect");
                }

                // Get the type of the packet.
                Type = ReadMoreFlag(payload, ref dataStart);

                // The version of the packet
                Version = payload[dataStart++];

                // Get data length
                var dataLength = ReadMoreFlag(payload, ref dataStart);

                // Check packet is long enough
                if (payload.Length < dataStart + dataLength)
                {
                    throw new Exception(string.Format("packet is not long enough. Packet Length = {0}, start of data {1}, data length {2}",
                        payload.Length, dataStart, dataLength));
                }

                // Copy the data.
                var data = new byte[dataLength];
                Array.Copy(payload, dataStart, data, 0, dataLength);
                this.Data = data;

                dataStart += dataLength;

                // Check the checksum
                var checksum = CalculateCheckSum(payload, 0, dataStart);
                if (payload[dataStart] != checksum)
                {
                    throw new Exception(string.Format("Checksum failed. expected {0}, read {1}", checksum, payload[dataStart]));
                }
                dataStart++;
                return dataStart;
            }
            catch (Exception ex)
            {
                // Every failure, including the explicit checks above, is logged and rethrown as
                // one wrapping exception, with the cause kept as the inner exception.
                _log.ErrorFormat("Unable to read segment: {0}", ex.Message);
                throw new Exception("Unable to read segment", ex);
            }
        }

    }
}
