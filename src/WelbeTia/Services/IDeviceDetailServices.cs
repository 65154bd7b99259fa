/*
 * Declares a disposable device lookup service: DiscoverAsync returns the devices found within a
 * timeout in milliseconds, and FindByIpAsync looks up one address, by default waiting 6000 ms and
 * checking authentication.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WelbeTia.Models;

namespace WelbeTia.Services
{
    public interface IDeviceDetailServices: IDisposable
    {
        Task<IReadOnlyList<DiscoveredDeviceDto>> DiscoverAsync(int timeoutMs,
            int seq = 0,
            bool checkAuth = false,
            CancellationToken ct = default);

        Task<DiscoveredDeviceDto> FindByIpAsync(string ip,
            int timeoutMs = 6000,
            bool checkAuth = true,
            CancellationToken ct = default);
    }
}
