/*
 * Builds and parses transport-level packets that carry a serialized DeviceLayer as their body,
 * with a sequence number, packet id, channel and packet number/total so that a large body can be
 * sent in pieces. How the packet number and total are encoded depends on Version: two nibbles, two
 * single bytes, or two 2-byte integers. SplitMccPacket cuts one packet's body into numbered
 * pieces, and ReformMccPacket puts them back in number order and checks that the result decodes as
 * a DeviceLayer. The class also exposes the IMccPacket view used by the factory methods.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.OldProtocol;

namespace MelbeMex.Transport.GenericProtocol {
    public class MccLayer : BaseLayer, IMccPacket {
        /// <summary>
        /// Type values on the wire, mapped to MccPacketType by PacketType.
        /// </summary>
        public const int ACK_TYPE = 1;
        public const int NACK_TYPE = 2;
        public const int KEEP_ALIVE_TYPE = 3;
        public const int DATA_TYPE = 4;

        private int _unitId;
        private int _ackSequence;
        private int _packetId;
        private int _packetNo;
        private int _packetTotal;
        private int _channel;

        public int UnitId {
            get {
                return _unitId;
            }
            set {
                _unitId = value;
            }
        }

        /// <summary>
        /// Written as a single byte, so only the low 8 bits travel.
        /// </summary>
        public int SequenceNumber {
            get {
                return _ackSequence;
            }
            set {
                _ackSequence = value;
            }
        }

        public int PacketId {
            get {
                return _packetId;
            }
            set {
                _packetId = value;
            }
        }

        public int PacketNumber {
            get {
                return _packetNo;
            }
            set {
                _packetNo = value;
            }
        }

        public int PacketTotal {
            get {
                return _packetTotal;
            }
            set {
                _packetTotal = value;
            }
        }

        public int Channel {
            get {
                return _channel;
            }
            set {
                _channel = value;
            }
        }

        /// <summary>
        /// Returns null unless PacketTotal is 1, because a body split across several packets is not
        /// a whole DeviceLayer; Decode exceptions pass through to the caller. Assigning a
        /// DeviceLayer stores its full bytes and marks the packet as 1 of 1.
        /// </summary>
        public DeviceLayer DeviceLayer {
            get {
                DeviceLayer device = null;
                if ( _packetTotal == 1 ) {
                    device = new DeviceLayer();
                    device.Decode( Data );
                }
                return device;
            }
            set {
                Data = value.GetBytes();
                _packetTotal = 1;
                _packetNo = 1;
            }
        }

        /// <summary>
        /// Defaults to an ACK packet, version 3, packet id 1, numbered 1 of 1.
        /// </summary>
        public MccLayer()
            : base( 0x02 ) {
            Type = ACK_TYPE;
            Version = 3;

            _packetId = 1;

            _packetNo = 1;
            _packetTotal = 1;
        }

        /// <summary>
        /// Writes the start byte, type, version, length, unit id, sequence, packet id, the
        /// version-dependent packet numbers, channel and body, then a checksum over all of them.
        /// </summary>
        public override byte[] GetBytes() {
            using ( MemoryStream buffer = new MemoryStream() ) {
                //SoP byte
                buffer.WriteByte( StartOfPacket );
                //Message type
                WriteMoreFlag( buffer, Type );
                //Version
                buffer.WriteByte( (byte)Version );
                //Length
                WriteMoreFlag( buffer, Length );
                //IMEI
                Write4ByteInteger( buffer, _unitId );
                //Sequence
                buffer.WriteByte( (byte)_ackSequence );
                //Packet ID
                buffer.WriteByte( (byte)_packetId );
                //Packet numbers
                if ( Version == 1 ) {
                    // Version 1 packs both numbers into one byte; for example, packet 2 of 3
                    // becomes 0x23. Both values must fit in 4 bits.
                    buffer.WriteByte( WritePacketNumbers() );
                } else if ( Version == 2 ) {
                    buffer.WriteByte( (byte)_packetNo );
                    buffer.WriteByte( (byte)_packetTotal );
                } else {
                    // Every version other than 1 and 2, including the default 3, uses 2 bytes
                    // each.
                    Write2ByteInteger( buffer, _packetNo );
                    Write2ByteInteger( buffer, _packetTotal );
                }
                //Channel
                buffer.WriteByte( (byte)_channel );
                //Segment Data
                if ( Data != null ) {
                    buffer.Write( Data, 0, Length );
                }
                //Checksum - calculated on all bytes bar checksum
                byte[] calcBuffer = buffer.ToArray();

                Byte checkSum = CalculateCheckSum( calcBuffer, 0, calcBuffer.Length );
                buffer.WriteByte( checkSum );

                //return all data
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Reads the header in the same order GetBytes writes it, with the packet-number format
        /// chosen by the version just read. Returns the bytes consumed, and wraps and logs any
        /// failure.
        /// </summary>
        public override int Decode( byte[] payload ) {
            try {
                int byteIndex = 0;
                if ( payload[byteIndex++] != StartOfPacket ) {
                    throw new Exception( "MccLayer start of packet is incorrect" );
                }

                //Device type
                Type = ReadMoreFlag( payload, ref byteIndex );
                //version number
                Version = payload[byteIndex++];

                //length
                int dataLength = ReadMoreFlag( payload, ref byteIndex );

                //IMEI
                _unitId = Read4ByteInteger( payload, ref byteIndex );
                _ackSequence = payload[byteIndex++];
                _packetId = payload[byteIndex++];
                if ( Version == 1 ) {
                    ReadPacketTotals( payload[byteIndex++] );
                } else if ( Version == 2 ) {
                    _packetNo = payload[byteIndex++];
                    _packetTotal = payload[byteIndex++];
                } else {
                    _packetNo = Read2ByteInteger( payload, ref byteIndex );
                    _packetTotal = Read2ByteInteger( payload, ref byteIndex );
                }
                _channel = payload[byteIndex++];

                // Makes sure the declared body fits before the checksum position is read.
                if ( payload.Length < byteIndex + dataLength ) {
                    throw new Exception( string.Format( "packet is not long enough. Packet Length = {0}, start of data {1}, data length {2}", payload.Length, byteIndex, dataLength ) );
                }

                byte[] data = new byte[dataLength];
                Array.Copy( payload, byteIndex, data, 0, dataLength );
                Data = data;
                byteIndex += dataLength;

                //checksum
                byte checkSum = CalculateCheckSum( payload, 0, byteIndex );
                if ( payload[byteIndex] != checkSum ) {
                    throw new Exception( string.Format( "Checksum failed. expected {0}, read {1}", checkSum, payload[byteIndex] ) );
                }
                byteIndex++;
                return byteIndex;
            } catch ( Exception ex ) {
                _log.ErrorFormat( "Unable to read mcc layer: {0}", ex.Message );
                throw new Exception( "Unable to read mcc layer", ex );
            }
        }

        /// <summary>
        /// Packet number in the high nibble and total in the low nibble.
        /// </summary>
        private byte WritePacketNumbers() {
            return (byte)( ( _packetNo << 4 ) | _packetTotal );
        }

        private void ReadPacketTotals( byte b ) {
            // Reverses WritePacketNumbers: 0x23 gives number 2 and total 3.
            _packetNo = b >> 4;
            _packetTotal = b & 0xF;
        }
        #region IMccPacket Members

        /// <summary>
        /// Any type outside 1 to 4 maps to Unknown.
        /// </summary>
        public MccPacketType PacketType {
            get {
                switch ( Type ) {
                    case ACK_TYPE: return MccPacketType.Ack;
                    case NACK_TYPE: return MccPacketType.Nack;
                    case KEEP_ALIVE_TYPE: return MccPacketType.KeepAlive;
                    case DATA_TYPE: return MccPacketType.Data;
                    default: return MccPacketType.Unknown;
                }
            }
        }

        public byte[] Payload {
            get { return this.Data; }
        }

        public byte[] ToByteArray {
            get {
                return GetBytes();
            }
        }

        #endregion

        /// <summary>
        /// The piece count is a ceiling division; for example, 1000 bytes with a maximum of 400
        /// gives 999 / 400 + 1 = 3 pieces of 400, 400 and 200. An empty body gives one empty piece.
        /// Every piece copies the original header fields and gets numbers 1..N.
        /// </summary>
        public static MccLayer[] SplitMccPacket( MccLayer packet, int maxPayloadSize ) {
            List<MccLayer> retval = new List<MccLayer>();
            int packetTotal = ( packet.Data.Length - 1 ) / maxPayloadSize + 1;
            _log.DebugFormat( "{0} packets for message of length {1}", packetTotal, packet.Data.Length );
            byte[] buffer;
            int offset = 0;
            for ( int i = 1; i <= packetTotal; i++ ) {
                if ( i == packetTotal ) {
                    buffer = new byte[packet.Data.Length - offset];
                } else {
                    buffer = new byte[maxPayloadSize];
                }
                Array.Copy( packet.Data, offset, buffer, 0, buffer.Length );
                offset += maxPayloadSize;

                MccLayer mccPacket = new MccLayer();
                mccPacket.Type = packet.Type;
                mccPacket.Version = packet.Version;
                mccPacket.UnitId = packet.UnitId;
                mccPacket.SequenceNumber = packet.SequenceNumber;
                mccPacket.PacketId = packet.PacketId;
                mccPacket.PacketNumber = i;
                mccPacket.PacketTotal = packetTotal;
                mccPacket.Channel = packet.Channel;
                mccPacket.Data = buffer;

                retval.Add( mccPacket );
            }
            return retval.ToArray();
        }

        /// <summary>
        /// Requires the array length to equal the first packet's PacketTotal and every packet to
        /// share its PacketId. The bodies are then joined in PacketNumber order, whatever order the
        /// array is in.
        /// </summary>
        public static MccLayer ReformMccPacket( MccLayer[] packets ) {
            int packetTotal = packets[0].PacketTotal;
            if ( packetTotal != packets.Length ) {
                throw new Exception( string.Format( "Expecting {0} packets, only {1} in the array", packetTotal, packets.Length ) );
            }
            int packetId = packets[0].PacketId;
            for ( int i = 1; i < packetTotal; i++ ) {
                if ( packets[i].PacketId != packetId ) {
                    throw new Exception( string.Format( "Expecting packet id {0}, packet {1} has id {2}", packetId, i, packets[i].PacketId ) );
                }
            }

            MemoryStream stream = new MemoryStream();
            for ( int i = 1; i <= packetTotal; i++ ) {
                int pIndex = -1;
                for ( int j = 0; j < packetTotal; j++ ) {
                    // The search does not stop at the first match, so if a number appears twice
                    // the later array entry is used.
                    if ( packets[j].PacketNumber == i ) {
                        pIndex = j;
                    }
                }
                if ( pIndex == -1 ) {
                    throw new Exception( string.Format( "Can't find packet number {0} in the array", i ) );
                }
                stream.Write( packets[pIndex].Data, 0, packets[pIndex].Data.Length );
            }
            MccLayer newPacket = new MccLayer();
            newPacket.Type = packets[0].Type;
            newPacket.Version = packets[0].Version;
            newPacket.UnitId = packets[0].UnitId;
            newPacket.SequenceNumber = packets[0].SequenceNumber;
            newPacket.PacketId = packets[0].PacketId;
            newPacket.PacketNumber = 1;
            newPacket.PacketTotal = 1;
            newPacket.Channel = packets[0].Channel;
            newPacket.Data = stream.ToArray();

            // Reading DeviceLayer decodes the merged body, so a join that does not form a valid
            // device packet fails here with a wrapping exception.
            try {
                DeviceLayer dev = newPacket.DeviceLayer;
            } catch ( Exception ex ) {
                throw new Exception( "Merged packet, data can't be read as a DeviceLayer", ex );
            }
            return newPacket;
        }

        private static log4net.ILog _log = log4net.LogManager.GetLogger( typeof( MccLayer ) );
    }
}
