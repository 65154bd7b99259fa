/*
 * Holds the values reported for one device found during discovery. Every member is a settable
 * property, and the ports, channel, device type and password flag are nullable, so an unreported
 * value stays null instead of becoming zero or false.
 */
using System;

namespace WelbeTia.Models
{
    public sealed partial class DiscoveredDeviceDto
    {
        public string HostName { get; set; }
        public string Mac { get; set; }
        public string Serial { get; set; }
        public string ProductId { get; set; }
        public string Version { get; set; }
        public string BuildDate { get; set; }
        public string OtherFunction { get; set; }
        public string ip { get; set; }
        public string Gateway { get; set; }
        public string SubnetMask { get; set; }

        public int? HttpPort { get; set; }
        public int? TcpPort { get; set; }
        public int? UdpPort { get; set; }
        public int? SslPort { get; set; }

        public string MonMode { get; set; }
        public int? ChannelNum { get; set; }
        public int? DeviceType { get; set; }
        public bool? RequiresPassword { get; set; }
    }
}
