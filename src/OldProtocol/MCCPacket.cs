/*
 * Builds and reads a framed wire format. Each frame has a start byte, a type, a two-byte unit id
 * and a sequence byte; all but five-byte ACK and NAK frames then add a two-byte payload length,
 * packet number, packet total, spare byte, payload, two-byte checksum and closing EOT. ToByteArray
 * writes this layout, and Parse and Decode read it back, checking framing, length and a 16-bit
 * additive checksum. Parse reports failure through a packet whose IsInvalid is true, while Decode
 * fills the current instance and returns the reason. The CheckCRC app setting can switch off the
 * checksum test in Parse only.
 */
namespace MelbeMex.Transport.GenericProtocol.OldProtocol
{
    using System;
    using System.Configuration;

    public sealed class MCCPacket : IMccPacket
    {
        public const byte ACK = 0xAC;
        /// <summary>
        /// ACK and NAK frames are exactly these five bytes: SOH, type, two unit-id bytes and the
        /// sequence byte.
        /// </summary>
        private static readonly int AckNakLength = 5;
        /// <summary>
        /// Cached value of the CheckCRC app setting; the flag below records that the setting has
        /// been read successfully.
        /// </summary>
        private static bool bCheckCRC = true;
        private static bool bCheckedCRCSetting = false;
        public const byte DATA_PKT_TYPE = 0x44;
        private const byte EOT = 4;
        /// <summary>
        /// SOH, type, unit id (2), sequence, payload length (2), packet number, packet total and
        /// spare byte.
        /// </summary>
        private static readonly int HeaderLength = 10;
        public const byte KEEPALIVE_TYPE = 0x4b;
        /// <summary>
        /// 0x578 is 1400, so MaxTotalLength is 1413, the largest frame Parse and Decode accept.
        /// </summary>
        public static readonly int MaxPayloadLength = 0x578;
        public const byte NAK = 0xff;
        public const byte SIGN_OFF_TYPE = 0x58;
        public const byte SOH = 1;
        private static readonly int TrailerLength = 3;
        private static readonly int OverheadLength = (HeaderLength + TrailerLength);
        public static readonly int MaxTotalLength = (MaxPayloadLength + OverheadLength);
        private byte[] aPayload;
        /// <summary>
        /// Holds header plus payload as set through CRCBytes; the received checksum is compared
        /// against these bytes.
        /// </summary>
        public byte[] bRaw;
        public byte cMessageType;
        public byte cSpare;
        private int iPayloadLength;
        public int iPacketNumber;
        public int iPacketTotal;
        public int iSequenceNumber;
        /// <summary>
        /// Only the low 16 bits reach the wire, since the frame has two unit-id bytes.
        /// </summary>
        public uint iUnitId;
        private string sFailureReason;

        /// <summary>
        /// The setter keeps all but the last three bytes of a full frame, dropping the trailer; a
        /// 17-byte frame with a 4-byte payload stores 14 bytes. A value of three bytes or fewer
        /// leaves the previous bytes in place.
        /// </summary>
        public byte[] CRCBytes
        {
            get
            {
                return this.bRaw;
            }
            set
            {
                if (value.Length > 3)
                {
                    int length = value.Length - 3;
                    this.bRaw = new byte[length];
                    for (int i = 0; i < length; i++)
                    {
                        this.bRaw[i] = value[i];
                    }
                }
            }
        }

        /// <summary>
        /// Only Parse's failure packets carry a non-empty reason. Decode returns its reason instead
        /// of storing it, so it never changes this.
        /// </summary>
        public bool IsInvalid
        {
            get
            {
                return (this.sFailureReason.Length > 0);
            }
        }

        /// <summary>
        /// Only a value equal to FALSE, ignoring case, turns checking off. If reading configuration
        /// throws, checking stays on and the read flag stays unset, so the next call tries again.
        /// </summary>
        public static bool CheckCRC
        {
            get
            {
                try
                {
                    if (!bCheckedCRCSetting)
                    {
                        if ((ConfigurationManager.AppSettings["CheckCRC"] != null) && (ConfigurationManager.AppSettings["CheckCRC"].ToUpper() == "FALSE"))
                        {
                            bCheckCRC = false;
                        }
                        bCheckedCRCSetting = true;
                    }
                }
                catch (Exception)
                {
                    bCheckCRC = true;
                }
                return bCheckCRC;
            }
        }

        internal string FailureReason =>
            this.sFailureReason;

        public byte[] Payload =>
            this.aPayload;

        /// <summary>
        /// This is the frame size for a non-ACK/NAK packet: the payload plus 13 bytes of header and
        /// trailer.
        /// </summary>
        public int PacketLength =>
            (this.iPayloadLength + OverheadLength);

        public MCCPacket()
        {
            this.Initialise(null, 1, 1, DATA_PKT_TYPE);
        }

        public MCCPacket(byte[] payload)
        {
            this.Initialise(payload, 1, 1, DATA_PKT_TYPE);
        }

        /// <summary>
        /// Leaves every other field at its default, so a failure packet's PacketType reads Unknown.
        /// </summary>
        private MCCPacket(string sFailReason)
        {
            this.sFailureReason = sFailReason;
        }

        public MCCPacket(byte[] payload, int pktNumber, int pktTotal)
        {
            this.Initialise(payload, pktNumber, pktTotal, DATA_PKT_TYPE);
        }

        public MCCPacket(byte[] payload, int pktNumber, int pktTotal, byte cPktType)
        {
            this.Initialise(payload, pktNumber, pktTotal, cPktType);
        }

        /// <summary>
        /// Sums bytes from iStartPos up to but not including iEndPos, then zeroes bytes 2 and 3 of
        /// the sum, which on a little-endian machine keeps it modulo 65536. For example, a sum of
        /// 70000 (0x11170) gives 0x1170, or 4464.
        /// </summary>
        private static int CalculateCheckSum(byte[] data, int iStartPos, int iEndPos)
        {
            ulong sum = 0L;
            for (int i = iStartPos; i < iEndPos; i++)
            {
                sum += data[i];
            }
            byte[] buffer = BitConverter.GetBytes(sum);
            buffer[2] = 0;
            buffer[3] = 0;
            return BitConverter.ToInt32(buffer, 0);
        }

        private static int CalculateCRC(byte[] data, int iStartPos, int iEndPos)
        {
            int crc = 0;
            for (int i = iStartPos; i < (iEndPos - iStartPos); i++)
            {
                crc = (byte) (crc >> 8) | (crc << 8);
                crc ^= data[i];
                crc ^= (byte) (crc & 0xff) >> 4;
                crc ^= (crc << 8) << 4;
                crc ^= ((crc & 0xff) << 4) << 1;
            }
            return (crc & 0xffff);
        }

        private static int ClearTopTwoBytesOfInt(int iValue)
        {
            byte[] bytes = BitConverter.GetBytes(iValue);
            bytes[2] = 0;
            bytes[3] = 0;
            return BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>
        /// Decodes into this instance and returns an empty string or a failure reason; fields read
        /// before a failure keep their new values. The steps match Parse, except that the checksum
        /// is always compared.
        /// </summary>
        public string Decode(byte[] sourceBytes)
        {
            // Starts at 1 because byte 0 is the SOH checked below.
            int index = 1;
            if (sourceBytes == null)
            {
                return "Source byte array was null";
            }
            if (sourceBytes.Length < 1)
            {
                return "Byte array was Zero-length";
            }
            if (sourceBytes[0] != SOH)
            {
                return "Packet does not begin with SOH";
            }
            if (sourceBytes.Length > MaxTotalLength)
            {
                return "Packet too long";
            }
            // A five-byte frame may be an ACK or NAK, so it skips this length check; it is checked
            // again once the type is known.
            if (sourceBytes.Length != AckNakLength)
            {
                if (sourceBytes.Length < HeaderLength)
                {
                    return "Packet too short";
                }
            }
            this.cMessageType = sourceBytes[index++];
            this.iUnitId = (uint) sourceBytes[index++] << 8;
            this.iUnitId += sourceBytes[index++];
            this.iSequenceNumber = sourceBytes[index++];
            // ACK and NAK frames carry nothing after the sequence byte, so decoding succeeds here.
            if ((this.cMessageType == ACK) || (this.cMessageType == NAK))
            {
                return "";
            }
            if (sourceBytes.Length < HeaderLength)
            {
                return "Packet too short";
            }
            this.iPayloadLength = sourceBytes[index++] << 8;
            this.iPayloadLength += sourceBytes[index++];
            this.iPacketNumber = sourceBytes[index++];
            this.iPacketTotal = sourceBytes[index++];
            this.cSpare = sourceBytes[index++];
            // The frame must hold header, payload and trailer; any bytes beyond that are never
            // examined.
            if (sourceBytes.Length < ((HeaderLength + this.iPayloadLength) + TrailerLength))
            {
                return "Packet too short";
            }
            // EOT is the last byte of the frame: with a 4-byte payload the frame is 17 bytes and
            // EOT sits at index 16.
            if (sourceBytes[(((HeaderLength + this.iPayloadLength) + TrailerLength) - 1)] != EOT)
            {
                return "Packet does not end with EOT";
            }
            if (this.iPayloadLength > 0)
            {
                this.aPayload = new byte[this.iPayloadLength];
                Array.Copy(sourceBytes, index, this.aPayload, 0, this.iPayloadLength);
                index += this.iPayloadLength;
            }
            else
            {
                // A zero length leaves the payload null rather than empty.
                this.aPayload = null;
            }
            // Copies the whole frame; the CRCBytes setter then drops the trailer, so the checksum
            // covers header and payload only.
            byte[] destinationArray = new byte[(HeaderLength + this.iPayloadLength) + TrailerLength];
            for (int i = 0; i < ((HeaderLength + this.iPayloadLength) + TrailerLength); i++)
            {
                destinationArray[i] = sourceBytes[i];
            }
            this.CRCBytes = destinationArray;
            int receivedCheckSum = sourceBytes[index++] << 8;
            receivedCheckSum += sourceBytes[index++];
            int calculatedCheckSum = CalculateCheckSum(this.CRCBytes, 0, this.CRCBytes.Length);
            // A received checksum of zero skips the comparison.
            if ((receivedCheckSum != 0) && (calculatedCheckSum != receivedCheckSum))
            {
                return ("CRC Check failed: Rx: " + receivedCheckSum + " Calculated: " + calculatedCheckSum);
            }
            return "";
        }

        /// <summary>
        /// On failure the returned packet carries only the reason, so callers test IsInvalid before
        /// reading its fields.
        /// </summary>
        public static MCCPacket Parse(byte[] sourceBytes)
        {
            int index = 1;
            if (sourceBytes == null)
            {
                return new MCCPacket("Source byte array was null");
            }
            if (sourceBytes.Length < 1)
            {
                return new MCCPacket("Byte array was Zero-length");
            }
            if (sourceBytes[0] != SOH)
            {
                return new MCCPacket("Packet does not begin with SOH");
            }
            if (sourceBytes.Length > MaxTotalLength)
            {
                return new MCCPacket("Packet too long");
            }
            if (sourceBytes.Length != AckNakLength)
            {
                if (sourceBytes.Length < HeaderLength)
                {
                    return new MCCPacket("Packet too short");
                }
            }
            // Starts from the default data packet, so ACK and NAK results keep packet number and
            // total at 1.
            MCCPacket packet = new MCCPacket();
            packet.cMessageType = sourceBytes[index++];
            packet.iUnitId = (uint) sourceBytes[index++] << 8;
            packet.iUnitId += sourceBytes[index++];
            packet.iSequenceNumber = sourceBytes[index++];
            if ((packet.cMessageType == ACK) || (packet.cMessageType == NAK))
            {
                return packet;
            }
            if (sourceBytes.Length < HeaderLength)
            {
                return new MCCPacket("Packet too short");
            }
            packet.iPayloadLength = sourceBytes[index++] << 8;
            packet.iPayloadLength += sourceBytes[index++];
            packet.iPacketNumber = sourceBytes[index++];
            packet.iPacketTotal = sourceBytes[index++];
            packet.cSpare = sourceBytes[index++];
            if (sourceBytes.Length < ((HeaderLength + packet.iPayloadLength) + TrailerLength))
            {
                return new MCCPacket("Packet too short");
            }
            if (sourceBytes[(((HeaderLength + packet.iPayloadLength) + TrailerLength) - 1)] != EOT)
            {
                return new MCCPacket("Packet does not end with EOT");
            }
            if (packet.iPayloadLength > 0)
            {
                packet.aPayload = new byte[packet.iPayloadLength];
                Array.Copy(sourceBytes, index, packet.aPayload, 0, packet.iPayloadLength);
                index += packet.iPayloadLength;
            }
            else
            {
                packet.aPayload = null;
            }
            byte[] destinationArray = new byte[(HeaderLength + packet.iPayloadLength) + TrailerLength];
            for (int i = 0; i < ((HeaderLength + packet.iPayloadLength) + TrailerLength); i++)
            {
                destinationArray[i] = sourceBytes[i];
            }
            packet.CRCBytes = destinationArray;
            // Only this comparison depends on the setting; framing and length are still checked.
            if (CheckCRC)
            {
                int receivedCheckSum = sourceBytes[index++] << 8;
                receivedCheckSum += sourceBytes[index++];
                int calculatedCheckSum = CalculateCheckSum(packet.CRCBytes, 0, packet.CRCBytes.Length);
                if ((receivedCheckSum != 0) && (calculatedCheckSum != receivedCheckSum))
                {
                    return new MCCPacket("CRC Check failed: Rx: " + receivedCheckSum + " Calculated: " + calculatedCheckSum);
                }
            }
            return packet;
        }

        /// <summary>
        /// Keeps the payload array by reference, and a null payload means length zero. Unit id and
        /// sequence start at zero and are set afterwards through UnitId and SequenceNumber.
        /// </summary>
        private void Initialise(byte[] payload, int pktNumber, int pktTotal, byte cPktType)
        {
            this.cMessageType = cPktType;
            this.aPayload = payload;
            if (payload != null)
            {
                this.iPayloadLength = payload.Length;
            }
            else
            {
                this.iPayloadLength = 0;
            }
            this.iUnitId = 0;
            this.iPacketNumber = pktNumber;
            this.iPacketTotal = pktTotal;
            this.iSequenceNumber = 0;
            this.cSpare = 0;
            this.sFailureReason = "";
        }

        /// <summary>
        /// The checksum covers SOH through the last payload byte and is written high byte first,
        /// before EOT. Sequence, packet number and total keep only their low byte, so packet number
        /// 300 goes out as 44.
        /// </summary>
        public byte[] ToByteArray()
        {
            int index = 0;
            byte[] array = new byte[this.iPayloadLength + OverheadLength];
            array[index++] = SOH;
            array[index++] = this.cMessageType;
            array[index++] = (byte) ((this.iUnitId & 0xff00) >> 8);
            array[index++] = (byte) (this.iUnitId & 0xff);
            array[index++] = (byte) (this.iSequenceNumber & 0xff);
            // For ACK and NAK, only the five bytes already written are returned.
            if ((this.cMessageType == ACK) || (this.cMessageType == NAK))
            {
                byte[] buffer = new byte[AckNakLength];
                Array.Copy(array, 0, buffer, 0, AckNakLength);
                return buffer;
            }
            array[index++] = (byte) ((this.iPayloadLength & 0xff00) >> 8);
            array[index++] = (byte) (this.iPayloadLength & 0xff);
            array[index++] = (byte) (this.iPacketNumber & 0xff);
            array[index++] = (byte) (this.iPacketTotal & 0xff);
            array[index++] = this.cSpare;
            if ((this.aPayload != null) && (this.aPayload.Length > 0))
            {
                this.aPayload.CopyTo(array, index);
                index += this.aPayload.Length;
            }
            int checkSum = CalculateCheckSum(array, 0, index);
            array[index++] = (byte) ((checkSum & 0xff00) >> 8);
            array[index++] = (byte) (checkSum & 0xff);
            array[index++] = EOT;
            return array;
        }

        /// <summary>
        /// This format has no channel field.
        /// </summary>
        public int Channel =>
            -1;

        public int PacketNumber =>
            this.iPacketNumber;

        public int PacketTotal =>
            this.iPacketTotal;

        /// <summary>
        /// Any other type byte, including the zero of a failure packet, maps to Unknown.
        /// </summary>
        public MccPacketType PacketType
        {
            get
            {
                switch (this.cMessageType)
                {
                    case NAK:
                        return MccPacketType.Nack;

                    case ACK:
                        return MccPacketType.Ack;

                    case KEEPALIVE_TYPE:
                        return MccPacketType.KeepAlive;

                    case SIGN_OFF_TYPE:
                        return MccPacketType.SignOff;

                    case DATA_PKT_TYPE:
                        return MccPacketType.Data;
                }
                return MccPacketType.Unknown;
            }
        }

        public int SequenceNumber
        {
            get
            {
                return this.iSequenceNumber;
            }
            set
            {
                this.iSequenceNumber = value;
            }
        }

        byte[] IMccPacket.ToByteArray =>
            this.ToByteArray();

        /// <summary>
        /// The cast round-trips any int, but ToByteArray writes only the low 16 bits.
        /// </summary>
        public int UnitId
        {
            get
            {
                return (int) this.iUnitId;
            }
            set
            {
                this.iUnitId = (uint) value;
            }
        }
    }
}
