using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol;
using Xunit;

namespace MelbeMex.Transport.GenericProtocol.Tests
{
    public class DeviceLayerTests
    {
        [Fact]
        public void SegmentsPackedInDeviceLayerDecodeBack()
        {
            var segment = new SegmentLayer { Type = 151, Version = 1, Data = new byte[] { 5, 6, 7 } };
            var device = new DeviceLayer { UnitId = 123456 };
            device.Segments = new List<SegmentLayer> { segment };

            var decoded = new DeviceLayer();
            decoded.Decode(device.GetBytes());

            Assert.Equal(123456, decoded.UnitId);
            var read = Assert.Single(decoded.Segments);
            Assert.Equal(151, read.Type);
            Assert.Equal(new byte[] { 5, 6, 7 }, read.Data);
        }
    }
}
