/*
 * Defines the common shape of a transport packet: its kind, unit, numbering, channel, payload and
 * serialised bytes. It also defines a pair of methods that decode from an index and encode into a
 * stream.
 */
namespace MelbeMex.Transport.GenericProtocol
{
    public enum MccPacketType
    {
        Ack,
        Nack,
        SignOff,
        KeepAlive,
        Data,
        Unknown
    }

    public interface IMccPacket
    {
        MccPacketType PacketType { get; }
        int UnitId { get; set; }
        int PacketNumber { get; }
        int PacketTotal { get; }
        int SequenceNumber { get; set; }
        int Channel { get; }
        byte[] Payload { get; }
        /// <summary>
        /// This is a property; MCCPacket builds a fresh array on each read.
        /// </summary>
        byte[] ToByteArray { get; }
    }

    public interface IPacketEncode
    {
        void Decode(byte[] data, ref int index);
        void Encode(System.IO.MemoryStream stream);
    }
}
