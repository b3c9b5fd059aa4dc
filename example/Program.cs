using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Pings;

// A unit fills a segment with fields and sends it, with a ping, in an MCC data packet.
var fields = new MemoryStream();
BaseLayer.WriteString(fields, "Depot 4", 0);
BaseLayer.WriteCoordinate(fields, -33.8688);
BaseLayer.WriteDateTime(fields, new DateTime(2026, 12, 13, 8, 30, 0));
var device = new DeviceLayer { UnitId = 4711, Md5HashDeviceFlag = true };
device.Segments = new List<SegmentLayer> { new SegmentLayer { Type = 151, Version = 1, Data = fields.ToArray() }, new PingSegment() };
var mcc = new MccLayer { Type = MccLayer.DATA_TYPE, UnitId = 4711, SequenceNumber = 1, Channel = 0, DeviceLayer = device };

// The server gets it in parts, reforms it and reads the device layer from a byte stream.
var reformed = MccLayer.ReformMccPacket(MccLayer.SplitMccPacket(mcc, 16));
var parser = new DeviceLayerPacketParser();
foreach (var b in reformed.DeviceLayer.GetBytes())
{
    if (parser.AddByte(b) == DeviceLayerPacketParser.AddByteResult.Error)
    {
        Console.WriteLine("Error: " + parser.LastError);
        return;
    }
}
Console.WriteLine($"Unit {parser.LastPacket.UnitId}");
foreach (var segment in parser.LastPacket.Segments)
{
    Console.WriteLine($"Segment type {segment.Type}");
    if (segment.Type == 151)
    {
        int i = 0;
        Console.WriteLine($"  {BaseLayer.ReadString(segment.Data, ref i, 0)}, {BaseLayer.ReadCoordinate(segment.Data, ref i)}, {BaseLayer.ReadDateTime(segment.Data, ref i):yyyy-MM-dd HH:mm:ss}");
    }
}

// An old-protocol unit (channel -1) is acknowledged with a short ACK.
var ack = MccPackets.DecodeMccPacket(MccPackets.CreateMccAckPacket(-1, 4711, 1).ToByteArray);
Console.WriteLine($"Old protocol {ack.PacketType} for unit {ack.UnitId}");
