using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BriroLix.Services;
using LiveChartsCore.SkiaSharpView;
using PeopleCounter;
using WelbeTia.Services;
using static WelbeTia.Tests.Cameras;

namespace WelbeTia.Tests;

/// <summary>
/// The jobs of the main window that talk to a camera, each on its own loopback addresses.
/// </summary>
public class CameraTests
{
    private static readonly DateTime Now = DateTime.Now;
    private static readonly DateTime Today = Now.Date;
    // A time earlier today, whatever the hour the tests run at.
    private static readonly DateTime EarlierToday = Today.AddSeconds((int)((Now - Today).TotalSeconds / 2));

    [Fact]
    public async Task CardsShowTodaysCountsAndTotals()
    {
        using var cams = new Cameras();
        cams.Start("127.0.0.2", Events(FlowKind.Enter, EarlierToday, EarlierToday, Today.AddDays(-1))
            .Concat(Events(FlowKind.Exit, EarlierToday)));
        cams.Start("127.0.0.3", Events(FlowKind.Enter, EarlierToday)
            .Concat(Events(FlowKind.Pass, EarlierToday, Today.AddDays(-2))));

        // As LoadCameraDataAsync: the whole of today as one bucket, a fresh salt for each camera.
        int windowMinutes = (int)(Now - Today).TotalMinutes;
        int totalEnter = 0, totalExit = 0, totalPass = 0;
        foreach (var ip in new[] { "127.0.0.2", "127.0.0.3" })
        {
            var salt = await cams.LoginAsync(ip);
            var (enter, exit, pass) = Parse(await cams.Flow.GetInOutCountAsync(Today, windowMinutes, 1, ip, salt));
            // First takes the only bucket, because each query asks for a bucket count of 1.
            totalEnter += enter.First();
            totalExit += exit.First();
            totalPass += pass.First();
        }
        Assert.Equal((3, 1, 1), (totalEnter, totalExit, totalPass));

        // As RefreshExistingCardsDataAsync for "Yearly": the months of this year summed.
        var yearSalt = await cams.LoginAsync("127.0.0.2");
        var yearly = Parse(await cams.Flow.GetInOutCountYearlyAsync("127.0.0.2", yearSalt));
        Assert.Equal(12, yearly.enter.Count);
        // Yesterday's enter counts towards the year only when yesterday is in the current year; on
        // 1 January it belongs to last year, so the sum is 2.
        Assert.Equal(Today.AddDays(-1).Year == Now.Year ? 3 : 2, yearly.enter.Sum());

        // A wrong password gives no salt, and the card shows the login message.
        var (badSalt, message) = await cams.Upgrade.ConnectAndGetSaltAsync("127.0.0.3", UserName, "wrong");
        Assert.Null(badSalt);
        Assert.Equal("❌ Wrong username or password.", message);
    }

    [Fact]
    public async Task MainChartShowsEachPeriodOfTheSelectedCamera()
    {
        using var cams = new Cameras();
        // Fixed hours keep these events inside their days, whatever time the test runs.
        var threeDaysAgo = Today.AddDays(-3).AddHours(9);
        var twentyDaysAgo = Today.AddDays(-20).AddHours(15);
        cams.Start("127.0.0.4", Events(FlowKind.Enter, EarlierToday, threeDaysAgo, threeDaysAgo, twentyDaysAgo)
            .Concat(Events(FlowKind.Pass, EarlierToday)));
        var vm = new MainChartViewModel(cams.Logger);

        // The handler is subscribed before ChangeView, so an XAxes change raised by the load
        // cannot be missed. Handlers from earlier calls stay attached, but TrySetResult on their
        // already completed sources does nothing.
        async Task<(double[] enter, double[] pass, string[] labels)> ViewAsync(MainWindow.ChartViewMode mode)
        {
            var changed = new TaskCompletionSource();
            vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.XAxes)) changed.TrySetResult(); };
            vm.ChangeView(mode, "127.0.0.4", UserName, Password);
            // If the view never redraws, the twenty-second limit fails the test with a timeout
            // instead of letting it hang.
            await changed.Task.WaitAsync(TimeSpan.FromSeconds(20));
            var values = vm.Series.Select(s => ((ColumnSeries<double>)s).Values!.ToArray()).ToList();
            // The test reads series 0 as entry and series 2 as pass, by their position in the view
            // model's series list.
            return (values[0], values[2], vm.XAxes[0].Labels!.ToArray());
        }

        var today = await ViewAsync(MainWindow.ChartViewMode.Today);
        // One bar per hour from midnight to the current hour, so at 10:30 there are 11.
        Assert.Equal(Now.Hour + 1, today.enter.Length);
        Assert.Equal("12AM", today.labels[0]);
        Assert.Equal(1, today.enter[EarlierToday.Hour]);
        Assert.Equal(1, today.pass.Sum());

        var week = await ViewAsync(MainWindow.ChartViewMode.Weekly);
        // Seven daily buckets end today at index 6; index 3 is three days ago and holds both of
        // that day's enters, and the event twenty days ago is outside the range.
        Assert.Equal(new double[] { 0, 0, 0, 2, 0, 0, 1 }, week.enter);
        Assert.Equal(Today.AddDays(-3).DayOfWeek.ToString(), week.labels[3]);

        var month = await ViewAsync(MainWindow.ChartViewMode.Monthly);
        // 31 daily buckets end today at index 30; three days ago is 30 − 3 = 27, and twenty days
        // ago is 30 − 20 = 10.
        Assert.Equal(31, month.enter.Length);
        Assert.Equal(1, month.enter[10]);
        Assert.Equal(2, month.enter[27]);
        Assert.Equal(1, month.enter[30]);

        var year = await ViewAsync(MainWindow.ChartViewMode.Yearly);
        Assert.Equal(12, year.labels.Length);
        var expected = new double[12];
        // Only events in the current year count, so early in January the older events drop out of
        // the expected months.
        foreach (var t in new[] { EarlierToday, threeDaysAgo, threeDaysAgo, twentyDaysAgo }.Where(t => t.Year == Now.Year))
            expected[t.Month - 1]++;
        Assert.Equal(expected, year.enter);

        // A slower earlier load that ends after a later one draws nothing: the yearly counts come
        // through 127.0.0.12, which holds them until the Today view is drawn.
        var held = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        using var relay = HoldCounts("127.0.0.12", "127.0.0.4", held, release.Task);
        vm.ChangeView(MainWindow.ChartViewMode.Yearly, "127.0.0.12", UserName, Password);
        // Waiting for held ensures the yearly load is in flight before Today is asked for, which
        // makes the Today load the later of the two.
        await held.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await ViewAsync(MainWindow.ChartViewMode.Today);
        // A fresh source subscribed after the Today redraw can only be completed by a redraw that
        // comes from the released yearly load.
        var redrawn = new TaskCompletionSource();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.XAxes)) redrawn.TrySetResult(); };
        release.SetResult();
        // Two seconds with no XAxes change after release are taken to mean the stale yearly result
        // was dropped, and the axis still shows the Today hours.
        Assert.NotSame(redrawn.Task, await Task.WhenAny(redrawn.Task, Task.Delay(2000)));
        Assert.Equal(Now.Hour + 1, vm.XAxes[0].Labels!.Count);
    }

    /// <summary>
    /// Relays port 80 of ip to the camera at cameraIp, holding each counts request until release.
    /// </summary>
    private static TcpListener HoldCounts(string ip, string cameraIp, TaskCompletionSource held, Task release)
    {
        // Port 80 on this address lets the view model reach the relay exactly as it would reach a
        // camera.
        var listener = new TcpListener(IPAddress.Parse(ip), 80);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                // Each accepted client is handled on its own task with its own connection to the
                // camera, so the loop goes straight back to accepting.
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using var from = client;
                    using var camera = new TcpClient();
                    await camera.ConnectAsync(cameraIp, 80);
                    // Camera replies are copied back unchanged and are not awaited; only the
                    // request direction is inspected.
                    _ = camera.GetStream().CopyToAsync(client.GetStream());
                    var buffer = new byte[8192];
                    int read;
                    while ((read = await client.GetStream().ReadAsync(buffer)) > 0)
                    {
                        // Latin-1 maps each byte to one char and back again, so the request bytes
                        // survive the round trip through a string.
                        var text = Encoding.Latin1.GetString(buffer, 0, read);
                        // The match is made per read, so a request name split across two reads
                        // would not be held. Once held is signalled, every later read on this
                        // connection also waits on the same release task.
                        if (text.Contains("getinfo.cgi")) { held.TrySetResult(); await release; }
                        // The relay's address is replaced with the camera's in the forwarded text,
                        // for example a Host header that names 127.0.0.12.
                        await camera.GetStream().WriteAsync(Encoding.Latin1.GetBytes(text.Replace(ip, cameraIp)));
                    }
                });
            }
        });
        return listener;
    }

    [Fact]
    public async Task PeakChartBucketsCountTodayAndYesterdayByHour()
    {
        using var cams = new Cameras();
        var yesterday = Today.AddDays(-1);
        // Yesterday's enters are at hh:59 and at the start of the following hour, so only the
        // first falls in yesterday's hour-h bucket; the exit at hh:00 falls in it as well.
        cams.Start("127.0.0.5", Events(FlowKind.Enter, EarlierToday, yesterday.AddHours(EarlierToday.Hour).AddMinutes(59), yesterday.AddHours(EarlierToday.Hour + 1))
            .Concat(Events(FlowKind.Exit, yesterday.AddHours(EarlierToday.Hour))));
        var salt = await cams.LoginAsync("127.0.0.5");

        // As QueryCountsAsync for hour h: one bucket of the hour's minutes, today's clipped at now.
        int h = EarlierToday.Hour;
        var todayStart = new DateTimeOffset(Today.AddHours(h));
        // An hour that is still running is clipped at now. At 10:30, h is 5, so the window is the
        // full 60 minutes.
        var todayEnd = todayStart.AddHours(1) > Now ? new DateTimeOffset(Now) : todayStart.AddHours(1);
        var today = Parse(await cams.Flow.GetInOutCountAsync(todayStart, (int)(todayEnd - todayStart).TotalMinutes, 1, "127.0.0.5", salt));
        // Yesterday's hour has ended, so it is always a full 60 minutes.
        var yest = Parse(await cams.Flow.GetInOutCountAsync(todayStart.AddDays(-1), 60, 1, "127.0.0.5", salt));

        Assert.Equal((1, 0), (today.enter.Single(), today.exit.Single()));
        Assert.Equal((1, 1), (yest.enter.Single(), yest.exit.Single()));
    }

    [Fact]
    public async Task ResetAndClearAnswerOkAndClearEmptiesTheCounts()
    {
        using var cams = new Cameras();
        cams.Start("127.0.0.6", Events(FlowKind.Enter, EarlierToday, EarlierToday));

        // Both calls take the user name and password directly rather than a salt, and only the Ret
        // field of the reply is checked.
        Assert.Contains("\"Ret\":100", await cams.Flow.ResetFlowOsdAsync("127.0.0.6", 80, UserName, Password));
        Assert.Contains("\"Ret\":100", await cams.Flow.ClearInOutCountAsync("127.0.0.6", 80, UserName, Password));

        var salt = await cams.LoginAsync("127.0.0.6");
        // The extra minute makes the window reach past now, so the EarlierToday enters would have
        // been counted if the clear had not removed them.
        var counts = Parse(await cams.Flow.GetInOutCountAsync(Today, (int)(Now - Today).TotalMinutes + 1, 1, "127.0.0.6", salt));
        Assert.Equal(0, counts.enter.Single());
    }

    [Fact]
    public async Task StatusCountsOnlineAndOfflineCameras()
    {
        using var cams = new Cameras();
        cams.Start("127.0.0.7", Array.Empty<FlowEvent>());

        using var checker = new DeviceChecker(cams.Logger);
        // An address that is not a valid host counts as offline and keeps the others' statuses.
        var results = await checker.CheckDevicesAsync(new[] { "127.0.0.7", "127.0.0.8", "not a host" }, 25, TimeSpan.FromSeconds(2));

        // Results are picked out by Ip because their order is not asserted.
        Assert.True(results!.Single(r => r.Ip == "127.0.0.7").IsOnline);
        Assert.False(results!.Single(r => r.Ip == "127.0.0.8").IsOnline);
        Assert.False(results!.Single(r => r.Ip == "not a host").IsOnline);
    }

    [Fact]
    public async Task HostnameScanKeepsOnlyPeopleCameras()
    {
        using var cams = new Cameras();
        cams.Start("127.0.0.9", Array.Empty<FlowEvent>(), "PeopleCounter-Hall");
        cams.Start("127.0.0.10", Array.Empty<FlowEvent>(), "IPC-Door");
        // Unlike the fixture's Flow, this service is built with the camera credentials and a plain
        // HttpClient that has no shared cookie jar.
        var flow = new CustomerFlowService(cams.Logger, new HttpClient(), UserName, Password);

        // Only the PeopleCounter-Hall camera is expected back; the IPC-Door camera and the blank
        // address add nothing.
        var ips = await flow.GetPeopleIpsAsync(new[] { "127.0.0.9", "127.0.0.10", " " });

        Assert.Equal(new[] { "127.0.0.9" }, ips);
    }

    [Fact]
    public async Task YearReportCountsTheRequestedMonths()
    {
        using var cams = new Cameras();
        var year = Now.Year;
        cams.Start("127.0.0.11", Events(FlowKind.Exit, new DateTime(year, 1, 15), new DateTime(year, 3, 1), new DateTime(year, 4, 1)));
        var flow = new CustomerFlowService(cams.Logger, new HttpClient(), UserName, Password);

        // Three months from 1 January cover January to March; the exit on 1 April falls outside,
        // which gives 1, 0, 1.
        var report = Parse(await flow.GetYearReportByMAsync(new DateTime(year, 1, 1), MonthCount.ThreeMonths, "127.0.0.11"));

        Assert.Equal(new[] { 1, 0, 1 }, report.exit);
    }

    [Fact]
    public async Task LenientGetReadsAReplyClosedByTheServer()
    {
        // Port 0 lets the OS choose a free port, which is then read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            await stream.ReadAsync(new byte[4096]);
            // The reply has no Content-Length, so its body ends only when the server closes the
            // connection by disposing the client.
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/plain\r\n\r\nno length here"));
        });

        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var body = await LenientHttp.GetStringAsync($"http://127.0.0.1:{port}/onvif", TimeSpan.FromSeconds(5));

        Assert.Equal("no length here", body);
        // Awaiting the server task surfaces any exception it threw.
        await server;
        listener.Stop();
    }

    [Fact]
    public async Task LenientGetRefusesAServerWhoseCertificateIsNotTrusted()
    {
        // The self-signed certificate is valid from yesterday to tomorrow but chains to no trusted
        // root, so client validation fails.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Both the standard client and the raw fallback connect; each is answered over TLS.
        var server = Task.Run(async () =>
        {
            // Two accepts, one for each client attempt. A failed handshake is swallowed so that
            // the next attempt can be accepted, and a completed handshake returns.
            for (int i = 0; i < 2; i++)
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var ssl = new SslStream(client.GetStream());
                try
                {
                    await ssl.AuthenticateAsServerAsync(cert);
                    await ssl.ReadAsync(new byte[4096]);
                    await ssl.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\nsecret"));
                    return;
                }
                catch (Exception ex) when (ex is IOException or AuthenticationException) { }
            }
        });

        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The call must throw AuthenticationException rather than return the body.
        await Assert.ThrowsAsync<AuthenticationException>(() => LenientHttp.GetStringAsync($"https://127.0.0.1:{port}/", TimeSpan.FromSeconds(5)));
        await server;
        listener.Stop();
    }
}
