using BriroLix.Services;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

public class DeviceChecker : IDisposable
{
    private readonly HttpClient _httpClient;
    private bool _disposed;
    private readonly ILoggingService _logger;

    public DeviceChecker(ILoggingService logger)
    {
        _logger = logger;
        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("DeviceChecker/1.0");
        // Without this, HttpClient's default 100-second timeout would race the per-request token
        // and could end a check with a different exception.
        _httpClient.Timeout = Timeout.InfiniteTimeSpan; // We'll apply per-request timeout manually.
    }

    /// <summary>
    /// Check many IPs in parallel with controlled concurrency.
    /// Each device gets a short HTTP GET to /cgi-bin/login.cgi on port 80.
    /// A device is considered online if an HTTP response (1xx-5xx) is returned.
    /// </summary>
    /// <param name="ips">Enumerable of IP strings</param>
    /// <param name="concurrency">Max concurrent checks</param>
    /// <param name="perRequestTimeout">Timeout for each HTTP request (recommended small: e.g. 2s)</param>
    /// <returns>List of DeviceStatus for all IPs, or null on error</returns>
    public async Task<List<DeviceStatus>?> CheckDevicesAsync(IEnumerable<string> ips, int concurrency = 20, TimeSpan? perRequestTimeout = null)
    {
        try
        {
        
            var timeout = perRequestTimeout ?? TimeSpan.FromSeconds(3);
            // Bounds in-flight checks to concurrency; a value of zero or less makes the
            // constructor throw, which the outer catch turns into a null result.
            var sem = new SemaphoreSlim(concurrency);
            var tasks = new List<Task<DeviceStatus>>();

            foreach (var ip in ips)
            {
                // Waiting here, before starting the task, throttles enumeration itself, so at most
                // concurrency checks run and later IPs are not started early.
                await sem.WaitAsync().ConfigureAwait(false);

                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        var sw = Stopwatch.StartNew();
                        var result = await CheckSingleDeviceAsync(ip, timeout).ConfigureAwait(false);
                        sw.Stop();
                        result.Elapsed = sw.Elapsed;
                        return result;
                    }
                    finally
                    {
                        // Released in finally so a throwing check cannot leak a slot and stall the
                        // loop.
                        sem.Release();
                    }
                }));
            }

            // Every check gives a status, so one bad address cannot fault WhenAll.
            var results = await Task.WhenAll(tasks).ConfigureAwait(false);
            return results.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError("Error on CheckDevicesAsync()",ex);
            return null;
        }
    }

    /// <summary>
    /// Returns a status for any outcome; when building the request fails, for example when ip is
    /// not a valid host, the device is offline with the error.
    /// </summary>
    private async Task<DeviceStatus?> CheckSingleDeviceAsync(string ip, TimeSpan timeout)
    {
        try
        {
            var result = new DeviceStatus { Ip = ip, IsOnline = false };

            // Build the URL path for CGI login. Use the device IP directly (no port in URL).
            var uriBuilder = new UriBuilder("http", ip, 80, "/cgi-bin/login.cgi");
            var url = uriBuilder.Uri;

            // Try an HTTP GET quickly
            using var cts = new CancellationTokenSource(timeout);
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);

                // ResponseHeadersRead completes as soon as headers arrive, so the body is never
                // downloaded; only the status matters.
                using var resp = await _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);

                result.StatusCode = resp.StatusCode;

                // Consider any numeric HTTP status code as a response from device.
                if ((int)resp.StatusCode >= 100 && (int)resp.StatusCode <= 599)
                {
                    // CGI responded with something — device alive
                    result.IsOnline = true;
                }
                else
                {
                    // Unlikely, but handle unexpected enum / out-of-range
                    result.IsOnline = false;
                }
            }
            catch (OperationCanceledException)
            {
                // Timeout -> treat as offline
                result.IsOnline = false;
                result.ErrorMessage = $"Timeout after {timeout.TotalSeconds}s";
            }
            catch (HttpRequestException httpEx)
            {
                result.IsOnline = false;
                result.ErrorMessage = httpEx.Message;
            }
            catch (Exception ex)
            {
                result.IsOnline = false;
                result.ErrorMessage = ex.Message;
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError("Error on CheckSingleDeviceAsync()", ex);
            return new DeviceStatus { Ip = ip, IsOnline = false, ErrorMessage = ex.Message };
        }
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _httpClient.Dispose();
            _disposed = true;
        }
    }
}
