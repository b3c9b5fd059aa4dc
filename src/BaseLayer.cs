/*
 * Provides the shared base for framed packet layers. Every packet carries a fixed start byte given
 * at construction, a type, a version and a data body, and each subclass supplies its own encoding
 * in GetBytes and its own parsing in Decode. The static helpers write primitive fields to a Stream
 * and read them back from a byte array through a ref index, and each read moves that index past
 * the bytes it used. A decoder must therefore call the readers in the same order the encoder
 * called the writers. Integers and floats go through BitConverter, so they follow the machine's
 * byte order, and packets are checked with an additive checksum.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol {
    public abstract class BaseLayer {

        private byte _startOfPacket;
        private int _type;
        private int _version;
        /// <summary>
        /// Body bytes of the packet. Length is derived from this array, so replacing it also
        /// changes the length that encoders write.
        /// </summary>
        private Byte[] _data;

        public abstract Byte[] GetBytes();
        public abstract int Decode( Byte[] payload );

        public Byte StartOfPacket {
            get {
                return _startOfPacket;
            }
        }

        public int Type {
            get {
                return _type;
            }
            set {
                _type = value;
            }
        }
        public int Version {
            get {
                return _version;
            }
            set {
                _version = value;
            }
        }
        public Byte[] Data {
            get {
                return _data;
            }
            set {
                _data = value;
            }
        }

        /// <summary>
        /// Returns 0 when Data is null, so an encoder can write a zero length field without
        /// checking for a missing body.
        /// </summary>
        public int Length {
            get {
                if ( _data != null ) {
                    return _data.Length;
                } else {
                    return 0;
                }
            }
        }

        /// <summary>
        /// The start byte has no setter, so it is fixed for the lifetime of the object.
        /// </summary>
        public BaseLayer( byte startOfPacket ) {
            _startOfPacket = startOfPacket;
        }

        /// <summary>
        /// Sums the bytes into a single byte, so the result wraps modulo 256; for example 0xFF +
        /// 0x02 gives 0x01. If startIndex + length runs past the array, the end is clamped to the
        /// array length and only the existing bytes are summed.
        /// </summary>
        protected internal byte CalculateCheckSum( Byte[] data, int startIndex, int length ) {
            Byte checksum = 0;
            int endIndex = startIndex + length;
            int currentIndex = startIndex;

            if ( data.Length <= endIndex ) {
                endIndex = data.Length;
            }

            while ( currentIndex < endIndex ) {
                checksum += data[currentIndex++];
            }

            return checksum;
        }

        /// <summary>
        /// Writes the value in groups of 7 bits, lowest group first, and sets 0x80 on every byte
        /// except the last. For example, 300 is written as 0xAC 0x02 and the method returns 2.
        /// Values from 0 to 127 take one byte. A negative value skips the loop and emits only its
        /// low 7 bits.
        /// </summary>
        public static int WriteMoreFlag( Stream stream, int value ) {
            int count = 0;
            while ( value > 0x0000007F ) {
                stream.WriteByte( (byte)( ( value & 0x0000007F ) | 0x00000080 ) );
                value = value >> 7;
                count++;
            }

            stream.WriteByte( (byte)( value & 0x0000007F ) );
            count++;
            return count;
        }

        /// <summary>
        /// Rebuilds a value written by WriteMoreFlag by OR-ing each 7-bit group at the next higher
        /// shift until it reads a byte without 0x80. A read past the end of the array counts as 0,
        /// which stops the loop. For example, 0xAC 0x02 gives 0x2C | (2 &lt;&lt; 7) = 300, and the
        /// index moves on by 2.
        /// </summary>
        public static int ReadMoreFlag( byte[] data, ref int byteIndex ) {
            byte b;
            int bits = 0;
            int value = 0;
            do {
                if ( byteIndex < data.Length ) {
                    b = data[byteIndex++];
                } else {
                    b = 0;
                }
                value |= ( ( b & 0x7F ) << bits );
                bits += 7;
            } while ( ( b & 0x80 ) != 0 );

            return value;
        }

        /// <summary>
        /// Writes only the first 4 bytes of the BitConverter output, which is the whole int.
        /// </summary>
        public static void Write4ByteInteger( Stream stream, int value ) {
            byte[] data = BitConverter.GetBytes( value );
            stream.Write( data, 0, 4 );
        }
        public static int Read4ByteInteger( byte[] data, ref int byteIndex ) {
            int val = BitConverter.ToInt32( data, byteIndex );
            byteIndex += 4;
            return val;
        }

        /// <summary>
        /// Writes the first two bytes of the 4-byte BitConverter output; on a little-endian machine
        /// these are the low 16 bits.
        /// </summary>
        public static void Write2ByteInteger( Stream stream, int value ) {
            byte[] data = BitConverter.GetBytes( value );
            stream.Write( data, 0, 2 );
        }

        /// <summary>
        /// ToInt16 sign-extends, so a written value from 0x8000 to 0xFFFF reads back as a negative
        /// number.
        /// </summary>
        public static int Read2ByteInteger( byte[] data, ref int byteIndex ) {
            int val = BitConverter.ToInt16( data, byteIndex );
            byteIndex += 2;
            return val;
        }

        /// <summary>
        /// Uses six bytes in the order day, month, year offset from 2000, hour, minute and second,
        /// and drops anything below a second. MinValue is written as six 0x00 bytes and MaxValue as
        /// six 0xFF bytes, so a reader can tell them apart from real times.
        /// </summary>
        public static void WriteDateTime( Stream stream, DateTime date ) {
            if ( date.Equals( DateTime.MinValue ) ) {
                stream.WriteByte( (byte)0 );
                stream.WriteByte( (byte)0 );
                stream.WriteByte( (byte)0 );
                stream.WriteByte( (byte)0 );
                stream.WriteByte( (byte)0 );
                stream.WriteByte( (byte)0 );
            } else if ( date.Equals( DateTime.MaxValue ) ) {
                stream.WriteByte( (byte)0xFF );
                stream.WriteByte( (byte)0xFF );
                stream.WriteByte( (byte)0xFF );
                stream.WriteByte( (byte)0xFF );
                stream.WriteByte( (byte)0xFF );
                stream.WriteByte( (byte)0xFF );
            } else {
                stream.WriteByte( (byte)date.Day );
                stream.WriteByte( (byte)date.Month );
                stream.WriteByte( (byte)( date.Year - 2000 ) );
                stream.WriteByte( (byte)date.Hour );
                stream.WriteByte( (byte)date.Minute );
                stream.WriteByte( (byte)date.Second );
            }
        }

        /// <summary>
        /// Always consumes six bytes. All zeros maps back to MinValue, and all 0xFF (a year of 0xFF
        /// + 2000 = 2255) maps back to MaxValue. Any other combination goes to the DateTime
        /// constructor, which throws for values such as day 0 or month 13.
        /// </summary>
        public static DateTime ReadDateTime( byte[] data, ref int byteIndex ) {
            int day, month, year, hour, minute, second;

            day = data[byteIndex++];
            month = data[byteIndex++];
            year = data[byteIndex++] + 2000;
            hour = data[byteIndex++];
            minute = data[byteIndex++];
            second = data[byteIndex++];


            if ( day == 0 && month == 0 && year == 2000 && hour == 0 && minute == 0 && second == 0 ) {
                return DateTime.MinValue;
            } else if ( day == 0xFF && month == 0xFF && year == 2255 && hour == 0xFF && minute == 0xFF && second == 0xFF ) {
                return DateTime.MaxValue;
            } else {
                return new DateTime( year, month, day, hour, minute, second );
            }
        }

        /// <summary>
        /// Encodes as ASCII, writes null as an empty string and returns the byte count including
        /// the delimiter; for example "AB" returns 3.
        /// </summary>
        public static int WriteString( Stream stream, string value, byte delimiter ) {
            if ( value == null )
                value = "";

            byte[] data = Encoding.ASCII.GetBytes( value );
            stream.Write( data, 0, data.Length );
            stream.WriteByte( delimiter );
            //+1 for terminating char
            return data.Length + 1;
        }

        /// <summary>
        /// Scans forward to the delimiter, decodes the bytes before it as ASCII, and leaves the
        /// index just past the delimiter.
        /// </summary>
        public static string ReadString( byte[] data, ref int byteIndex, byte delimiter ) {
            int byteCount = 0;
            while ( data[byteIndex + byteCount] != delimiter ) {
                byteCount++;
            }

            string value = Encoding.ASCII.GetString( data, byteIndex, byteCount );
            byteIndex += byteCount + 1;

            return value;
        }

        public static void Write4ByteUInteger( Stream stream, uint value ) {
            byte[] data = BitConverter.GetBytes( value );
            stream.Write( data, 0, 4 );
        }

        public static uint Read4ByteUInteger( byte[] data, ref int byteIndex ) {
            uint retVal = BitConverter.ToUInt32( data, byteIndex );
            byteIndex += 4;
            return retVal;
        }

        /// <summary>
        /// Scales the degrees by 600000 and stores a negative sign as the 0x10000000 bit, written
        /// as a 4-byte unsigned integer.
        /// </summary>
        public static void WriteCoordinate( Stream stream, double coordinate ) {
            uint val = ConvertCoordinate( coordinate );
            Write4ByteUInteger( stream, val );
        }

        public static double ReadCoordinate( byte[] data, ref int byteIndex ) {
            uint rawVal = Read4ByteUInteger( data, ref byteIndex );
            return ConvertCoordinate( rawVal );
        }

        /// <summary>
        /// Removes the sign bit when it is present and divides by 600000. For example, 0x10000000 +
        /// 900000 decodes to -1.5.
        /// </summary>
        static double ConvertCoordinate( uint coordinate ) {
            uint c = 0;
            bool negative = false;
            if ( ( coordinate & 0x10000000 ) == 0x10000000 ) {
                c = coordinate - 0x10000000;
                negative = true;
            } else {
                c = coordinate;
            }

            double val = Convert.ToDouble( c ) / 600000;
            if ( negative ) {
                val *= -1;
            }
            return val;
        }

        /// <summary>
        /// Convert.ToUInt32 rounds to the nearest integer, so the stored value keeps a resolution
        /// of 1/600000 degree; for example -1.5 becomes 900000 + 0x10000000.
        /// </summary>
        private static uint ConvertCoordinate( double coordinate ) {
            uint value = 0;
            if ( coordinate < 0 ) {
                value = Convert.ToUInt32( coordinate * -1 * 600000 );
                value += 0x10000000;
            } else {
                value = Convert.ToUInt32( coordinate * 600000 );
            }
            return value;
        }

        public static void WriteBool( Stream stream, bool value ) {
            if ( value == true ) {
                stream.WriteByte( (byte)0x01 );
            } else {
                stream.WriteByte( (byte)0x00 );
            }
        }

        /// <summary>
        /// Only exactly 0x01 reads as true; every other byte value reads as false.
        /// </summary>
        public static bool ReadBool( byte[] data, ref int byteIndex ) {
            if ( data[byteIndex++] == (byte)0x01 ) {
                return true;
            } else {
                return false;
            }
        }

        public static void WriteFloat( Stream stream, float value ) {
            byte[] data = BitConverter.GetBytes( value );
            stream.Write( data, 0, 4 );
        }

        public static float ReadFloat( byte[] data, ref int byteIndex ) {
            float value = BitConverter.ToSingle( data, byteIndex );
            byteIndex += 4;
            return value;
        }

        /// <summary>
        /// Rewinds the source to position 0 first, so the whole stream is copied whatever its
        /// current position; the source must therefore be seekable. The target is flushed at the
        /// end.
        /// </summary>
        public static void CopyStream( Stream from, Stream to, int bufferSize ) {
            from.Position = 0;
            byte[] data = new byte[bufferSize];
            int bytesRead;
            while ( ( bytesRead = from.Read( data, 0, bufferSize ) ) > 0 ) {
                to.Write( data, 0, bytesRead );
            }
            to.Flush();

        }

        /// <summary>
        /// Uses an 8192-byte copy buffer.
        /// </summary>
        public static void CopyStream( Stream from, Stream to ) {
            BaseLayer.CopyStream( from, to, 8192 );
        }
    }
}
