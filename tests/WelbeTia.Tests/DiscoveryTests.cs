using System.Runtime.InteropServices;
using BriroLix.Services;
using WelbeTia.Services;

namespace WelbeTia.Tests;

/// <summary>
/// Camera discovery through DeviceDetailServices, as Auto IP Search and Export create it, over the
/// LAN of lan.txt that the XCloudSDK stand-in reads.
/// </summary>
public class DiscoveryTests
{
    /// <summary>
    /// Binding libc.so.6 ties this class to Linux systems with glibc.
    /// </summary>
    [DllImport("libc.so.6")]
    private static extern int setenv(string name, string value, int overwrite);

    static DiscoveryTests()
    {
        // The native SDK reads the process environment, which Environment.SetEnvironmentVariable
        // does not change off Windows.
        setenv("XCLOUDSDK_LAN", Path.Combine(AppContext.BaseDirectory, "lan.txt"), 1);
    }

    private readonly ILoggingService _logger = new FileLoggingService();

    [Fact]
    public async Task SearchFindsEachCameraOnceAndTheWindowsKeepPeopleCameras()
    {
        using var discovery = new DeviceDetailServices(_logger);

        var found = await discovery.DiscoverAsync(1000, 0);

        Assert.Equal(new[] { "127.0.0.2", "127.0.0.3", "127.0.0.4" }, found.Select(d => d.ip));
        Assert.Equal("00:12:41:aa:bb:01", found[0].Mac);
        // Without checkAuth, the password flag is left null rather than set to false.
        Assert.Null(found[0].RequiresPassword);

        // The filter of DiscoverAndLoadCameraDataAsync and Export.GetPeopleIpsAsync.
        var peopleIps = found
            .Where(d => !string.IsNullOrWhiteSpace(d.HostName) &&
                        d.HostName.Contains("People", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(d.ip))
            .Select(d => d.ip)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        Assert.Equal(new[] { "127.0.0.2", "127.0.0.3" }, peopleIps);
    }

    [Fact]
    public async Task SearchWithAuthTellsWhichCamerasNeedAPassword()
    {
        using var discovery = new DeviceDetailServices(_logger);

        var found = await discovery.DiscoverAsync(1000, 0, checkAuth: true);

        Assert.False(found.Single(d => d.HostName == "PeopleCounter-A").RequiresPassword);
        Assert.True(found.Single(d => d.HostName == "PeopleCounter-B").RequiresPassword);
    }

    [Fact]
    public async Task FindByIpReturnsTheMatchingCameraOrNull()
    {
        using var discovery = new DeviceDetailServices(_logger);

        var camera = await discovery.FindByIpAsync("127.0.0.3");
        Assert.Equal("PeopleCounter-B", camera!.HostName);
        Assert.True(camera.RequiresPassword);

        // An address the search does not find yields null rather than an exception.
        Assert.Null(await discovery.FindByIpAsync("127.0.0.99"));
    }
}
