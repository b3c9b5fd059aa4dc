/*
 * Assembles segments from a byte stream, one byte at a time, with a state machine that walks the
 * start byte, type, version, length, data and checksum. AddByte buffers each byte and keeps a
 * running one-byte checksum. When the checksum matches, SegmentLayer decodes the buffer and the
 * result is exposed through LastPacket. Errors return AddByteResult.Error, with a message in
 * LastError.
 */
namespace MelbeMex.Transport.GenericProtocol
{
    using System;
    using System.IO;

    public class SegmentLayerPacketParser
    {
        private MemoryStream _buffer;
        private int _dataLength;
        /// <summary>
        /// This is a byte-wide sum from the start byte on, wrapping modulo 256; bytes summing to
        /// 300 expect a checksum of 44.
        /// </summary>
        private byte _checksum;
        /// <summary>
        /// Counts the data bytes still to read. _dataLength is the decoded total and _shift is the
        /// bit position of the next length group.
        /// </summary>
        private int _length;
        private PacketState _packetState;
        private SegmentLayer _lastPacket;
        private string _lastError;
        private int _shift;

        public SegmentLayerPacketParser()
        {
            _buffer = new MemoryStream();
            _packetState = PacketState.SOP;
            _lastError = string.Empty;
            // Created up front so StartOfPacket is available before the first packet arrives.
            _lastPacket = new SegmentLayer();
        }

        public SegmentLayer LastPacket => _lastPacket;

        public string LastError => _lastError;

        /// <summary>
        /// Does not clear _checksum or LastError; the SOP state sets _checksum itself.
        /// </summary>
        public void Reset()
        {
            _packetState = PacketState.SOP;
            _length = 0;
            _dataLength = 0;
            _shift = 0;
            if (_buffer != null)
            {
                _buffer.Close();
                _buffer = null;
            }
            _buffer = new MemoryStream();
        }

        public AddByteResult AddByte(byte b)
        {
            switch (_packetState)
            {
                case PacketState.SOP:
                    // A wrong byte here is an error, but the state stays SOP, so feeding continues
                    // until a start byte begins a new packet.
                    if (b == _lastPacket.StartOfPacket)
                    {
                        Reset();
                        _buffer.WriteByte(b);
                        _packetState = PacketState.Type;
                        _checksum = b;
                    }
                    else
                    {
                        _lastError = string.Format("Wrong Start of Packet byte, expecting {0}, got {1}", _lastPacket.StartOfPacket, b);
                        return AddByteResult.Error;
                    }
                    break;

                case PacketState.Type:
                    _buffer.WriteByte(b);
                    _checksum += b;

                    // Type bytes continue while the high bit is set; the first byte with it clear
                    // ends the field.
                    if ((b & 0x80) == 0)
                    {
                        _packetState = PacketState.Version;
                    }
                    break;

                case PacketState.Version:
                    _buffer.WriteByte(b);
                    _checksum += b;
                    _packetState = PacketState.Length;
                    break;

                case PacketState.Length:
                    _buffer.WriteByte(b);
                    _checksum += b;
                    // Length arrives in 7-bit groups, lowest first: 0x96 then 0x01 gives 22 + (1
                    // << 7) = 150.
                    _dataLength |= (b & 127) << _shift;
                    _shift += 7;

                    // Four length bytes may carry the high bit; a fifth one (shift now 35) that
                    // still has it set is rejected.
                    if ((b & 128) != 0 && _shift > 28)
                    {
                        _lastError = "Length has more than 5 bytes";
                        return AddByteResult.Error;
                    }

                    if ((b & 128) == 0)
                    {
                        if (_dataLength > 0)
                        {
                            _packetState = PacketState.Data;
                            _length = _dataLength;
                        }
                        else
                        {
                            // With a zero length, the next byte is the checksum.
                            _packetState = PacketState.CheckSum;
                        }
                    }
                    break;

                case PacketState.Data:
                    _buffer.WriteByte(b);
                    _checksum += b;
                    _length--;

                    if (_length == 0)
                    {
                        _packetState = PacketState.CheckSum;
                    }
                    break;

                case PacketState.CheckSum:
                    _buffer.WriteByte(b);
                    if (_checksum == b)
                    {
                        _packetState = PacketState.SOP;
                        try
                        {
                            // LastPacket is replaced before decoding, so after a decode failure it
                            // holds whatever that decode had set.
                            _lastPacket = new SegmentLayer();
                            var buff = _buffer.ToArray();
                            var size = _lastPacket.Decode(buff);

                            // The decoded segment must use every buffered byte, or the packet is
                            // an error.
                            if (size == buff.Length)
                            {
                                return AddByteResult.PacketReady;
                            }

                            _lastError = string.Format("Decoding packet only read {0} bytes instaed of {1}", size, buff.Length);
                            return AddByteResult.Error;

                        }
                        catch (Exception ex)
                        {
                            _lastError = ex.Message;
                            return AddByteResult.Error;
                        }
                    }

                    _lastError = string.Format("Checksum invalid, expecting {0}, got {1}", _checksum, b);
                    return AddByteResult.Error;
            }

            return AddByteResult.ReadingPacket;
        }

        private enum PacketState
        {
            SOP = 0,        
            Type = 1,
            Version = 2,
            Length = 3,
            Data = 4,
            CheckSum = 5
        }

        public enum AddByteResult
        {
            ReadingPacket = 0, 
            PacketReady = 1,
            Error = 2,
        }
    }
}
