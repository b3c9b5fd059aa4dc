/*
 * Creates and decodes packets behind the IMccPacket interface and picks between the OldProtocol
 * MCCPacket and MccLayer. For the create methods a channel of -1 selects MCCPacket and any other
 * channel selects MccLayer. Decoding selects by the first byte of the data.
 */
using System;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.OldProtocol;

namespace MelbeMex.Transport.GenericProtocol {
    //This class exists only to make the code backwards compatible with existing code
    public class MccPackets {
        public static IMccPacket CreateMccAckPacket( int channel, int unitId, int sequenceNumber ) {
            IMccPacket packet;
            // Only MccLayer carries a channel, so the old packet is chosen by the sentinel -1
            // instead.
            if ( channel == -1 ) {
                OldProtocol.MCCPacket pck = new OldProtocol.MCCPacket();
                pck.cMessageType = MCCPacket.ACK;
                packet = pck;
            } else {
                MccLayer pck = new MccLayer();
                pck.Type = MccLayer.ACK_TYPE;
                pck.Channel = channel;
                packet = pck;
            }
            // Unit id and sequence number are set through the interface, so both packet kinds get
            // them the same way.
            packet.UnitId = unitId;
            packet.SequenceNumber = sequenceNumber;

            return packet;
        }

        public static IMccPacket CreateMccNackPacket( int channel, int unitId, int sequenceNumber ) {
            IMccPacket packet;
            if ( channel == -1 ) {
                OldProtocol.MCCPacket pck = new OldProtocol.MCCPacket();
                pck.cMessageType = MCCPacket.NAK;
                packet = pck;
            } else {
                MccLayer pck = new MccLayer();
                pck.Type = MccLayer.NACK_TYPE;
                pck.Channel = channel;
                packet = pck;
            }
            packet.UnitId = unitId;
            packet.SequenceNumber = sequenceNumber;

            return packet;
        }

        /// <summary>
        /// The body and packet number/total go to the MCCPacket constructor on one path and to
        /// MccLayer properties on the other.
        /// </summary>
        public static IMccPacket CreateMccDataPacket( int channel, int unitId, int sequenceNumber, byte[] payload, int packetNumber, int packetTotal ) {
            IMccPacket packet;
            if ( channel == -1 ) {
                OldProtocol.MCCPacket pck = new OldProtocol.MCCPacket( payload, packetNumber, packetTotal, MCCPacket.DATA_PKT_TYPE );
                packet = pck;
            } else {
                MccLayer pck = new MccLayer();
                pck.Type = MccLayer.DATA_TYPE;
                pck.Channel = channel;
                pck.Data = payload;
                pck.PacketNumber = packetNumber;
                pck.PacketTotal = packetTotal;
                packet = pck;
            }

            packet.UnitId = unitId;
            packet.SequenceNumber = sequenceNumber;

            return packet;
        }

        public static IMccPacket DecodeMccPacket( byte[] data ) {
            IMccPacket packet;
            // Data whose first byte equals MCCPacket.SOH is parsed as the old format; anything
            // else is decoded as an MccLayer, which throws if its start byte is not 0x02.
            if ( data[0] == MCCPacket.SOH ) {
                packet = MCCPacket.Parse( data );
            } else {
                MccLayer mcc = new MccLayer();
                mcc.Decode( data );
                packet = mcc;
            }
            return packet;
        }
    }
}
