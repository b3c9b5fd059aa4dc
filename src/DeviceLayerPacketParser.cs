/*
 * Assembles device-layer packets from a byte stream, one byte at a time. A state machine follows
 * the wire fields in order, buffers every byte and keeps a running checksum. It uses the length
 * varint and the MD5 flag to know how many body and hash bytes to expect. Once the checksum byte
 * matches, the buffered packet is decoded in full by DeviceLayer.Decode for the final checks and
 * exposed through LastPacket, and LastError holds the reason for any Error result.
 */
using System;
using System.Linq;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol {
    /// <summary>
    /// Generic class for processing streams of bytes. 
    /// Passes back complete packets of data when they have come 
    /// in and can be validated.
    /// </summary>
    public class DeviceLayerPacketParser {

        /// <summary>
        /// States follow the order of the fields on the wire.
        /// </summary>
        private enum PacketState {
            SOD,
            Type,
            Version,
            Length,
            UnitId,
            DeviceFlags,
            SegmentData,
            Md5Hash,
            CheckSum,
        }

        public enum AddByteResult {
            ReadingPacket,
            PacketReady,
            Error
        }

        private MemoryStream _buffer;
        private PacketState _packetState;
        private DeviceLayer _lastPacket;
        private String _lastError;

        /// <summary>
        /// Running single-byte sum of every byte received since the start byte, compared with the
        /// checksum byte at the end.
        /// </summary>
        private Byte _checksum;
        /// <summary>
        /// Body length built up from the length varint, with _shift as the bit position for the
        /// next 7-bit group; _length counts down the bytes left in the current fixed-size field.
        /// </summary>
        private int _segmentDataLength;
        private int _shift;
        private int _length;
        private bool _md5Check;

        public DeviceLayer LastPacket {
            get {
                return _lastPacket;
            }
        }
        public String LastError {
            get {
                return _lastError;
            }
        }

        public DeviceLayerPacketParser() {
            this._buffer = new MemoryStream();
            this._packetState = DeviceLayerPacketParser.PacketState.SOD;
            this._lastError = string.Empty;
            // Starts with an empty DeviceLayer so its StartOfPacket value (0x02) can be compared
            // before any packet has arrived.
            this._lastPacket = new DeviceLayer();
        }

        /// <summary>
        /// Clears the field state and buffer but not _checksum, which the start-byte branch sets
        /// itself.
        /// </summary>
        public void Reset() {
            this._packetState = DeviceLayerPacketParser.PacketState.SOD;
            this._length = 0;
            this._md5Check = false;
            this._segmentDataLength = 0;
            this._shift = 0;
            if ( this._buffer != null ) {
                this._buffer.Close();
                this._buffer = null;
            }
            this._buffer = new MemoryStream();
        }
        /// <summary>
        /// Returns ReadingPacket while a packet is incomplete, PacketReady when LastPacket holds a
        /// fully decoded packet, and Error with LastError set otherwise. LastPacket is only
        /// meaningful after PacketReady.
        /// </summary>
        public DeviceLayerPacketParser.AddByteResult AddByte(byte b)
        {
            switch (this._packetState)
            {
                case DeviceLayerPacketParser.PacketState.SOD:
                    // While waiting for a start, each other byte gives Error and leaves the state
                    // at SOD, so stray bytes before a packet are skipped one at a time.
                    if (b == this._lastPacket.StartOfPacket)
                    {
                        this.Reset();
                        this._buffer.WriteByte(b);
                        this._packetState = DeviceLayerPacketParser.PacketState.Type;
                        this._checksum = b;
                        break;
                    }
                    else
                    {
                        this._lastError = string.Format("Wrong Start of Packet byte, expecting {0}, got {1}", this._lastPacket.StartOfPacket, b);
                        return DeviceLayerPacketParser.AddByteResult.Error;
                    }
                case DeviceLayerPacketParser.PacketState.Type:
                    this._buffer.WriteByte(b);
                    this._checksum += b;
                    // Type bytes are buffered without being parsed; any byte lacking the 0x80 bit
                    // ends the field.
                    if ((b & 0x80) == 0)
                    {
                        this._packetState = DeviceLayerPacketParser.PacketState.Version;
                    }
                    break;
                case DeviceLayerPacketParser.PacketState.Version:
                    this._buffer.WriteByte(b);
                    this._checksum += b;
                    this._packetState = DeviceLayerPacketParser.PacketState.Length;
                    break;
                case DeviceLayerPacketParser.PacketState.Length:
                    this._buffer.WriteByte(b);
                    this._checksum += b;
                    // For example, a length of 200 arrives as 0xC8 0x01, which gives 0x48 | (1 <<
                    // 7) = 200.
                    this._segmentDataLength |= (b & 0x7F) << this._shift;
                    this._shift += 7;
                    // After the fifth byte _shift is 35. If that byte still has the continuation
                    // bit set, the length is rejected.
                    if ((b & 0x80) != 0 && this._shift > 28)
                    {
                        this._lastError = "Length has more than 5 bytes";
                        return DeviceLayerPacketParser.AddByteResult.Error;
                    }
                    if ((b & 0x80) == 0)
                    {
                        this._packetState = DeviceLayerPacketParser.PacketState.UnitId;
                        // The unit id is always 4 bytes.
                        this._length = 4;
                    }
                    break;
                case DeviceLayerPacketParser.PacketState.UnitId:
                    this._buffer.WriteByte(b);
                    this._checksum += b;
                    --this._length;
                    if (this._length == 0)
                    {
                        this._packetState = DeviceLayerPacketParser.PacketState.DeviceFlags;
                    }
                    break;
                case DeviceLayerPacketParser.PacketState.DeviceFlags:
                    this._buffer.WriteByte(b);
                    this._checksum += b;
                    this._md5Check = this.IsMd5HashIncluded(b);
                    // A zero body length skips SegmentData, and a clear MD5 flag skips Md5Hash, so
                    // the next byte is already the checksum.
                    if (this._segmentDataLength > 0)
                    {
                        this._packetState = DeviceLayerPacketParser.PacketState.SegmentData;
                        this._length = this._segmentDataLength;
                    }
                    else if (this._md5Check)
                    {
                        this._packetState = DeviceLayerPacketParser.PacketState.Md5Hash;
                        this._length = 16;
                    }
                    else
                    {
                        this._packetState = DeviceLayerPacketParser.PacketState.CheckSum;
                    }
                    break;
                case DeviceLayerPacketParser.PacketState.SegmentData:
                    this._buffer.WriteByte(b);
                    this._checksum += b;
                    --this._length;
                    if (this._length == 0)
                    {
                        if (this._md5Check)
                        {
                            this._packetState = DeviceLayerPacketParser.PacketState.Md5Hash;
                            this._length = 16;
                        }
                        else
                        {
                            this._packetState = DeviceLayerPacketParser.PacketState.CheckSum;
                        }
                    }
                    break;
                case DeviceLayerPacketParser.PacketState.Md5Hash:
                    this._buffer.WriteByte(b);
                    this._checksum += b;
                    --this._length;
                    if (this._length == 0)
                    {
                        this._packetState = DeviceLayerPacketParser.PacketState.CheckSum;
                    }
                    break;
                case DeviceLayerPacketParser.PacketState.CheckSum:
                    this._buffer.WriteByte(b);
                    // The checksum byte itself is not added to the sum; it is compared with the
                    // sum of every byte before it.
                    if (this._checksum == b)
                    {
                        this._packetState = DeviceLayerPacketParser.PacketState.SOD;
                        try
                        {
                            // Decoding again checks the MD5 hash, which the byte states cannot
                            // verify. It also requires Decode to consume exactly the buffered
                            // bytes. A fresh DeviceLayer replaces LastPacket even when this decode
                            // fails.
                            this._lastPacket = new DeviceLayer();
                            byte[] buffer = this._buffer.ToArray();
                            int bytesRead = this._lastPacket.Decode(buffer);
                            if (bytesRead == buffer.Length)
                            {
                                return DeviceLayerPacketParser.AddByteResult.PacketReady;
                            }
                            else
                            {
                                this._lastError = string.Format("Decoding packet only read {0} bytes instaed of {1}", bytesRead, buffer.Length);
                                return DeviceLayerPacketParser.AddByteResult.Error;
                            }
                        }
                        catch (Exception ex)
                        {
                            this._lastError = ex.Message;
                            return DeviceLayerPacketParser.AddByteResult.Error;
                        }
                    }
                    else
                    {
                        this._lastError = string.Format("Checksum invalid, expecting {0}, got {1}", this._checksum, b);
                        return DeviceLayerPacketParser.AddByteResult.Error;
                    }
            }
            return DeviceLayerPacketParser.AddByteResult.ReadingPacket;
        }

        private bool IsMd5HashIncluded( Byte b ) {
            if ( ( b & (byte)DeviceFlags.Md5Hash ) != 0x00 ) {
                return true;
            } else {
                return false;
            }
        }
    }
}
