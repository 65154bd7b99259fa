using System.Net;
using System.Text.Json;
using AllatoPeopleCounting.UI;
using BriroLix.Services;
using Microsoft.Extensions.Logging;
using PeopleCounter;
using WelbeTia.Services;

namespace WelbeTia.Tests;

/// <summary>
/// Starts stand-in cameras on loopback and wires the program's services as MainWindow and Export
/// do: one HttpClient with a CookieContainer shared by UpgradeService and CustomerFlowService.
/// </summary>
public sealed class Cameras : IDisposable
{
    /// <summary>
    /// Every camera started here checks these credentials, so LoginAsync and the tests that pass
    /// them straight to the services match it.
    /// </summary>
    public const string UserName = "admin";
    public const string Password = "s3cret";

    private readonly List<PeopleCounterCamera> _cameras = new();

    public ILoggingService Logger { get; } = new FileLoggingService();
    public UpgradeService Upgrade { get; }
    public CustomerFlowService Flow { get; }

    public Cameras()
    {
        var cookies = new CookieContainer();
        var http = new HttpClient(new HttpClientHandler { CookieContainer = cookies, UseCookies = true });
        using var loggerFactory = LoggerFactory.Create(builder => { });
        Upgrade = new UpgradeService(http, cookies, loggerFactory.CreateLogger<UpgradeService>());
        // Flow is given empty credentials; the tests that need credentials held by the service
        // build their own CustomerFlowService instead.
        Flow = new CustomerFlowService(Logger, http, "", "", "", 80);
    }

    public void Start(string ip, IEnumerable<FlowEvent> events, string hostName = "PeopleCounter")
    {
        var camera = new PeopleCounterCamera(ip, UserName, Password, hostName, events);
        camera.Start();
        _cameras.Add(camera);
    }

    public async Task<string> LoginAsync(string ip)
    {
        var (salt, error) = await Upgrade.ConnectAndGetSaltAsync(ip, UserName, Password);
        // A null salt fails the test, and the error text returned by the service becomes the
        // failure message.
        Assert.True(salt != null, error);
        return salt!;
    }

    /// <summary>Entry, exit and pass lists of a CustomerFlowData reply.</summary>
    public static (List<int> enter, List<int> exit, List<int> pass) Parse(string json)
    {
        var resp = JsonSerializer.Deserialize<CustomerFlowResponse>(json)!;
        // A Ret other than 100 fails the test before any count list is read.
        Assert.Equal(100, resp.Ret);
        var data = resp.CustomerFlowData;
        return (data.FlowEnterCount, data.FlowLeaveCount, data.FlowPassCount);
    }

    public static IEnumerable<FlowEvent> Events(FlowKind kind, params DateTime[] times)
        => times.Select(t => new FlowEvent(t, kind));

    public void Dispose()
    {
        foreach (var camera in _cameras)
            camera.Dispose();
    }
}
