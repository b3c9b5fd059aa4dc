/*
 * Builds and parses device-level packets whose layout is set out in the class summary. The body
 * holds segment bytes, and these may be encrypted per unit id through a pluggable encrypter. Flag
 * bits in one byte decide whether an MD5 hash of the body follows it and whether the body is
 * encrypted. The flags and the encrypter must therefore be set before Segments is assigned or
 * read, because both directions decide on encryption at that moment. GetBytes and Decode mirror
 * each other field by field, and Decode returns the number of bytes it consumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using log4net;

namespace MelbeMex.Transport.GenericProtocol {
    /// <summary>
    /// Device layer wrapper.
    /// 
    /// Layout as follows:
    /// Start of packet = 0x02 (unsigned char)
    /// Type : check if the most significant bit is set on the type byte
    /// if it is then read the next byte into the type until a byte without the most significant bit set is found
    /// Version : 1 Byte
    /// Length : the following bytes make up the length of the data, encoded similar to the type field
    /// IMEI : 4 bytes
    /// Device flags : 1 byte
    /// Data
    /// MD5 hash : 16 bytes, only when the md5 flag is set
    /// Checksum : last byte, calculated by summing up every byte before it and keeping only the bottom 8 bits
    /// </summary>
    public class DeviceLayer : BaseLayer {

        /// <summary>
        /// Keep-alive packets use type 1 and put 0 (start) or 1 (acknowledgement) in the unit id
        /// field to tell the two apart.
        /// </summary>
        public static int KEEP_ALIVE_TYPE = 1;
        public static int KEEP_ALIVE_START = 0;
        public static int KEEP_ALIVE_ACK = 1;

        /// <summary>
        /// Flag byte, written and read as it stands; each flag property sets or clears one
        /// DeviceFlags bit inside it.
        /// </summary>
        private Byte _deviceFlags;
        private int _unitId;
        private IDeviceLayerEncrypter _encrypter;

        public int UnitId {
            get {
                return _unitId;
            }
            set {
                _unitId = value;
            }
        }

        public bool StandardDeviceFlag {
            get {
                return IsDeviceFlagOn( DeviceFlags.Standard );
            }
            set {
                SetDeviceFlag( DeviceFlags.Standard, value );
            }
        }

        public bool Md5HashDeviceFlag {
            get {
                return IsDeviceFlagOn( DeviceFlags.Md5Hash );
            }
            set {
                SetDeviceFlag( DeviceFlags.Md5Hash, value );
            }
        }

        public bool EncryptedDataWithImeiKeyDeviceFlag {
            get {
                return IsDeviceFlagOn( DeviceFlags.EncryptedDataWithImeiKey );
            }
            set {
                SetDeviceFlag( DeviceFlags.EncryptedDataWithImeiKey, value );
            }
        }

        public IDeviceLayerEncrypter Encrypter {
            get {
                return _encrypter;
            }
            set {
                _encrypter = value;
            }
        }

        /// <summary>
        /// Nothing is cached, so each read decodes the body again and decrypts it with the unit id
        /// when the encryption flag is set. Every SegmentLayer.Decode returns the number of bytes
        /// it consumed. The rest of the buffer is then copied into a new array for the next
        /// segment, and the loop ends once the consumed count reaches the buffer length.
        /// </summary>
        public virtual List<SegmentLayer> Segments {
            get {
                List<SegmentLayer> segments = new List<SegmentLayer>();
                byte[] buffer = Data;
                if ( buffer == null ) {
                    return segments;
                }
                if ( EncryptedDataWithImeiKeyDeviceFlag ) {
                    if ( _encrypter == null ) {
                        throw new Exception( "Data is encrypted, no IDeviceLayerEncrypter provided" );
                    }
                    buffer = _encrypter.UnencryptData( _unitId, Data );
                }
                int byteIndex = 0;
                byte[] subBuffer = buffer;
                while ( byteIndex < buffer.Length ) {
                    SegmentLayer segment = new SegmentLayer();
                    byteIndex += segment.Decode( subBuffer );
                    subBuffer = new byte[buffer.Length - byteIndex];
                    Array.Copy( buffer, byteIndex, subBuffer, 0, subBuffer.Length );
                    segments.Add( segment );
                }
                return segments;
            }
            // Concatenates every segment's bytes and then encrypts them when the flag is on,
            // replacing Data. If the flag is turned on after this assignment, the stored body
            // stays unencrypted.
            set {
                if ( EncryptedDataWithImeiKeyDeviceFlag && _encrypter == null ) {
                    throw new Exception( "Data is encrypted, no IDeviceLayerEncrypter provided" );
                }

                using ( MemoryStream buffer = new MemoryStream() ) {
                    foreach ( SegmentLayer segment in value ) {
                        byte[] segmentData = segment.GetBytes();
                        buffer.Write( segmentData, 0, segmentData.Length );
                    }
                    if ( EncryptedDataWithImeiKeyDeviceFlag ) {
                        Data = _encrypter.EncryptData( _unitId, buffer.ToArray() );
                    } else {
                        Data = buffer.ToArray();
                    }

                    buffer.Close();
                }
            }
        }

        /// <summary>
        /// Uses start byte 0x02 and defaults to version 1.
        /// </summary>
        public DeviceLayer()
            : base( 0x02 ) {
            Version = 1;
        }

        /// <summary>
        /// The length field counts Data as stored, which is the ciphertext when encryption is on,
        /// and the MD5 hash also covers those stored bytes. The checksum is the sum of every
        /// earlier byte, including the start byte.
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
                //Device flags
                buffer.WriteByte( _deviceFlags );
                //Segment Data
                if ( Data != null ) {
                    buffer.Write( Data, 0, Length );
                }

                //md5 if required
                if ( Md5HashDeviceFlag ) {
                    byte[] md5 = CreateMd5Hash();
                    buffer.Write( md5, 0, md5.Length );
                }

                //Checksum - calculated on all bytes bar checksum
                byte[] calcBuffer = buffer.ToArray();
                // The checksum is computed on a snapshot taken before the checksum byte is
                // appended, so it covers every byte except itself.
                byte checkSum = CalculateCheckSum( calcBuffer, 0, calcBuffer.Length );
                buffer.WriteByte( checkSum );

                //return all data
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Returns the number of bytes consumed, start byte through checksum, so a caller can
        /// compare it with the buffer size. Any failure is logged and rethrown as a wrapping
        /// exception, and properties set before the failure keep their new values.
        /// </summary>
        public override int Decode( byte[] payload ) {
            try {
                int byteIndex = 0;
                if ( payload[byteIndex++] != StartOfPacket ) {
                    throw new Exception( "Segment start of packet is incorrect" );
                }

                //message type
                Type = ReadMoreFlag( payload, ref byteIndex );
                //version number
                Version = payload[byteIndex++];

                //length
                int dataLength = ReadMoreFlag( payload, ref byteIndex );

                //IMEI
                _unitId = Read4ByteInteger( payload, ref byteIndex );

                //Device flags
                _deviceFlags = payload[byteIndex++];

                // Makes sure the declared body length fits in what remains of the payload before
                // copying it.
                if ( payload.Length - byteIndex < dataLength ) {
                    throw new Exception( string.Format( "packet is not long enough. Packet Length = {0}, start of data {1}, data length {2}", payload.Length, byteIndex, dataLength ) );
                }
                byte[] data = new byte[dataLength];
                Array.Copy( payload, byteIndex, data, 0, dataLength );
                Data = data;
                byteIndex += dataLength;

                //md5 hash if included
                if ( Md5HashDeviceFlag ) {
                    // The received hash is compared byte by byte with a fresh MD5 of the body just
                    // copied into Data.
                    dataLength = 16;
                    if ( payload.Length < byteIndex + dataLength ) {
                        throw new Exception( string.Format( "packet is not long enough. Packet Length = {0}, start of data {1}, data length {2}", payload.Length, byteIndex, dataLength ) );
                    }
                    byte[] md5 = new byte[dataLength];
                    Array.Copy( payload, byteIndex, md5, 0, dataLength );
                    byte[] calculatedHash = CreateMd5Hash();
                    //check the hashes are the same
                    if ( md5.Length != calculatedHash.Length ) {
                        throw new Exception( "hash key's length different" );
                    }
                    for ( int i = 0; i < md5.Length; i++ ) {
                        if ( md5[i] != calculatedHash[i] ) {
                            throw new Exception( "hash key is invalid" );
                        }
                    }
                    byteIndex += dataLength;
                }

                //checksum
                byte checkSum = CalculateCheckSum( payload, 0, byteIndex );
                if ( payload[byteIndex] != checkSum ) {
                    throw new Exception( string.Format( "Checksum failed. expected {0}, read {1}", checkSum, payload[byteIndex] ) );
                }
                byteIndex++;
                return byteIndex;
            } catch ( Exception ex ) {
                _log.ErrorFormat( "Unable to read device layer: {0}", ex.Message );
                throw new Exception( "Unable to read device layer", ex );
            }
        }

        private bool IsDeviceFlagOn( DeviceFlags flag ) {
            if ( ( _deviceFlags & (byte)flag ) != 0 ) {
                return true;
            } else {
                return false;
            }
        }

        private void SetDeviceFlag( DeviceFlags flag, bool on ) {
            if ( on ) {
                _deviceFlags |= (byte)flag;
            } else {
                // Clears the bit with the complement of the flag, leaving the other bits as they
                // are.
                _deviceFlags &= (byte)~flag;
            }
        }

        /// <summary>
        /// Hashes Data as stored, so the hash is only valid once Data is set.
        /// </summary>
        private byte[] CreateMd5Hash() {
            using ( MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider() ) {
                return md5.ComputeHash( Data );
            }
        }

        /// <summary>
        /// Type 1 with unit id 0 marks the start of a keep-alive exchange.
        /// </summary>
        public static DeviceLayer CreateKeepAlivePacket() {
            DeviceLayer keepAlive = new DeviceLayer();
            keepAlive.Type = DeviceLayer.KEEP_ALIVE_TYPE;
            keepAlive.UnitId = DeviceLayer.KEEP_ALIVE_START;
            return keepAlive;
        }

        /// <summary>
        /// Type 1 with unit id 1 marks a keep-alive acknowledgement.
        /// </summary>
        public static DeviceLayer CreateKeepAliveAckPacket() {
            DeviceLayer keepAlive = new DeviceLayer();
            keepAlive.Type = DeviceLayer.KEEP_ALIVE_TYPE;
            keepAlive.UnitId = DeviceLayer.KEEP_ALIVE_ACK;
            return keepAlive;
        }

        private static ILog _log = log4net.LogManager.GetLogger( typeof( DeviceLayer ) );
    }
}
