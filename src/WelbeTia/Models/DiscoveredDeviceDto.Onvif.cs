/*
 * Adds ONVIF discovery fields to the partial DiscoveredDeviceDto; only Seq is nullable, while the
 * rest use default! and stay null until a caller fills them.
 */
using System.Net;

namespace WelbeTia.Models
{
    public partial class DiscoveredDeviceDto
    {
        public int? Seq { get; set; }
        public string Name { get; set; } = default!;
        public IPAddress IpAddress { get; set; } = default!;
        public string Model { get; set; } = default!;
        public string Scopes { get; set; } = default!;
        public string FirmwareVersion { get; set; } = default!;
        public string HardwareId { get; set; } = default!;
        public string XAddrs { get; set; } = default!;
    }
}
