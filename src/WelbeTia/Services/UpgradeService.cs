/*
 * Talks to a device's CGI endpoints over HTTP with JSON bodies: it fetches a login salt, logs in
 * with a salted double-MD5 password token, and can send an upgrade-start request.
 * ConnectAndGetSaltAsync replaces the HttpClient and cookie container with new ones aimed at the
 * given device, and LoginAsync and LogCookies then use that client and container. The salt and
 * upgrade-start requests use exactly HTTP/1.1, send no Expect: 100-continue or Accept-Encoding,
 * and are tried again with Connection: close when the kept-alive attempt fails. GetLoginMessage
 * turns device result codes into display text.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace WelbeTia.Services
{
    public class UpgradeService
    {
        /// <summary>
        /// Not readonly, because both fields are replaced on each ConnectAndGetSaltAsync, so the
        /// injected values are used only until the first connect.
        /// </summary>
        private HttpClient _client;
        private CookieContainer _cookies;
        private readonly ILogger<UpgradeService> _logger;

        public UpgradeService(
            HttpClient client,
            CookieContainer cookies,
            ILogger<UpgradeService> logger)
        {
            _client = client;            // HttpClient configured with BaseAddress
            _logger = logger;
            _cookies = cookies;
        }

        /// <summary>
        /// Logs only cookie names, not values, for the root of the current base address. It reads
        /// BaseAddress, which ConnectAndGetSaltAsync sets before the only shown call.
        /// </summary>
        private void LogCookies()
        {
            var baseUri = new Uri($"{_client.BaseAddress.Scheme}://{_client.BaseAddress.Host}/");
            var cookies = _cookies.GetCookies(baseUri).Cast<Cookie>().ToArray();

            _logger.LogInformation(
                "Cookies to {base}: {cookies}",
                baseUri,
                string.Join("; ", cookies.Select(c => c.Name))
            );
        }

        /// <summary>
        /// Returns the salt together with the success message only when login returns code 100;
        /// otherwise salt is null and error holds the reason. A blank IP or username throws before
        /// any request, outside the catch below.
        /// </summary>
        public async Task<(string salt, string error)> ConnectAndGetSaltAsync(
            string ipAddress,
            string username,
            string password,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
                throw new ArgumentException("IP address required", nameof(ipAddress));
            if (string.IsNullOrWhiteSpace(username))
                throw new ArgumentException("Username required", nameof(username));

            var get = new { Function = "GetSalt" };
            var json = System.Text.Json.JsonSerializer.Serialize(get);

            try
            {
                // 1) Create a new handler & container and rebuild client (to allow dynamic IP changes)
                var newContainer = new CookieContainer();
                var handler = new HttpClientHandler
                {
                    CookieContainer = newContainer,
                    UseCookies = true,
                    AutomaticDecompression = DecompressionMethods.None
                };

                var baseUri = ipAddress.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? new Uri(ipAddress)
                    : new Uri($"http://{ipAddress}/");

                // The client is replaced, so later calls go to this device with fresh cookies, and
                // LogCookies reads the new client's container.
                _cookies = newContainer;
                _client = new HttpClient(handler)
                {
                    BaseAddress = baseUri,
                    Timeout = TimeSpan.FromSeconds(30)
                };

                // 2) Ask for Salt on the (new) stateless session

                var salt = await SendSaltRequestAsync(true) ?? await SendSaltRequestAsync(false);

                if (string.IsNullOrEmpty(salt))
                    return (salt: null, error: $"❌ Failed to Retrieve Data From Device.");

                // 3) Perform login with newly obtained Salt
                var (ok, msg) = await LoginAsync(username, password, salt);

                if (ok)
                {
                    _logger.LogInformation(
                        "Connected to {ip} successfully. Salt={salt}", ipAddress, salt);
                    LogCookies();
                }
                else
                {
                    _logger.LogWarning("Login failed for {ip}: {msg}", ipAddress, msg);
                }

                // Only code 100 maps to this exact text, so this test agrees with ok.
                return (msg == "✅ OK - Login succeeded.")
                    ? (salt: salt, error: msg)
                    : (salt: null, error: msg);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex, "Error connecting to device {ip}", ipAddress);
                // Failures inside LoginAsync, such as a non-JSON reply or a missing "Ret" field,
                // also end up here.
                return (null, $"❌ Connection error: {ex.Message}");
            }


            // --- local helper (has access to json, ct) ---
            async Task<string> SendSaltRequestAsync(bool keepAlive)
            {
                // Captures json and ct from the enclosing method. The request is rebuilt on each
                // call because an HttpRequestMessage that has been sent cannot be sent again.
                using var req = new HttpRequestMessage(HttpMethod.Post, "cgi-bin/login.cgi")
                {
                    Version = HttpVersion.Version11,
                    VersionPolicy = HttpVersionPolicy.RequestVersionExact,
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };

                req.Headers.ExpectContinue = false;               // avoid 100-continue
                req.Headers.AcceptEncoding.Clear();               // match curl
                if (!keepAlive) req.Headers.ConnectionClose = true;

                try
                {
                    using var resp = await _client.SendAsync(
                        req, HttpCompletionOption.ResponseHeadersRead, ct);

                    // Any failure here, including a non-success status, a non-JSON body, a
                    // non-string Salt or cancellation, is caught below and becomes null.
                    resp.EnsureSuccessStatusCode();

                    var body = await resp.Content.ReadAsStringAsync(ct);
                    using var doc = JsonDocument.Parse(body);
                    return doc.RootElement.TryGetProperty("Salt", out var s) ? s.GetString() : null;
                }
                catch
                {
                    return null; // caller will try KeepAlive=false if first attempt failed
                }
            }

        }

        /// <summary>
        /// Sends UpgradeStart with the file length and salt. Success means only a 2xx status; the
        /// body is not read.
        /// </summary>
        private async Task StartCoreAsync(
            string salt, long fileLength, bool keepAlive, CancellationToken ct)
        {
            var startRequest = new { Function = "UpgradeStart", FileLength = fileLength, Salt = salt };
            var json = JsonSerializer.Serialize(startRequest);

            using var req = new HttpRequestMessage(HttpMethod.Post, "cgi-bin/upgrade.cgi")
            {
                Version = HttpVersion.Version11,                 // 1.1
                VersionPolicy = HttpVersionPolicy.RequestVersionExact,
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };

            // Match curl behavior
            req.Headers.ExpectContinue = false;           // no “100-continue”
            req.Headers.AcceptEncoding.Clear();           // don’t advertise gzip/br
            if (!keepAlive) req.Headers.ConnectionClose = true;

            try
            {
                using var resp = await _client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                                              .ConfigureAwait(false);
                // A non-success status throws HttpRequestException without the premature-end inner
                // exception, so it propagates without a retry.
                resp.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException ex) when (
                ex.InnerException is HttpIOException io &&
                io.Message.Contains("Response ended prematurely", StringComparison.OrdinalIgnoreCase))
            {
                // Retry once without keep-alive
                if (keepAlive)
                {
                    // Recursion stops after one retry because the retry passes keepAlive false, so
                    // a second premature end reaches the throw.
                    await StartCoreAsync(salt, fileLength, keepAlive: false, ct).ConfigureAwait(false);
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Lowercase hex MD5 of the UTF-8 bytes, always 32 characters.
        /// </summary>
        private static string Md5_32(string input)
        {
            using var md5 = MD5.Create();
            var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
            var sb = new StringBuilder();
            foreach (var b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Folds the 16 digest bytes into 8 characters drawn from 0-9, A-Z and a-z. Each pair of
        /// bytes is summed and the sum is taken mod 62. Example: 0x12 and 0x34 sum to 70, 70 mod 62
        /// is 8, giving '8'; 200 and 100 sum to 300, 300 mod 62 is 52, and 52 - 36 = 16 gives 'q'.
        /// The input must be the 32-hex-digit string from Md5_32.
        /// </summary>
        private static string Md5_8_FromMd5_32(string md5_32)
        {
            var md5Bytes = new byte[16];
            for (int i = 0; i < 16; i++)
                md5Bytes[i] = Convert.ToByte(md5_32.Substring(i * 2, 2), 16);

            var result = new char[8];
            for (int i = 0; i < 8; i++)
            {
                int sum = (md5Bytes[2 * i] + md5Bytes[2 * i + 1]) % 62;
                if (sum <= 9)
                    result[i] = (char)('0' + sum);
                else if (sum <= 35)
                    result[i] = (char)('A' + (sum - 10));
                else
                    result[i] = (char)('a' + (sum - 36));
            }
            return new string(result);
        }

        /// <summary>
        /// The token is Md5_8(MD5(salt + Md5_8(MD5(password)))), and only this 8-character token is
        /// sent with the salt. Success means the reply's "Ret" equals 100. This uses the current
        /// _client, so it needs a prior ConnectAndGetSaltAsync to set the base address.
        /// </summary>
        public async Task<(bool success, string message)> LoginAsync(
            string username, string password, string salt)
        {
            var innerHex32 = Md5_32(password);              // 32 hex chars
            var inner8 = Md5_8_FromMd5_32(innerHex32);      // 8-char readable token

            var mixedHex32 = Md5_32(salt + inner8);
            var pwdHash8 = Md5_8_FromMd5_32(mixedHex32);

            var loginRequest = new
            {
                Function = "Login",
                UserName = username,
                Salt = salt,
                PWD = pwdHash8,
                Mode = "MD5_8"
            };

            var json = JsonSerializer.Serialize(loginRequest);
            // Unlike the salt request, this post uses the client's defaults and has no retry or
            // cancellation. A non-JSON body or a missing "Ret" throws to the caller.
            using var fullResponse = JsonDocument.Parse(await (await _client.PostAsync("cgi-bin/login.cgi", new StringContent(json, Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync());

            int code = fullResponse.RootElement.GetProperty("Ret").GetInt32();
            string loginResponse = GetLoginMessage(code);

            return (code == 100, loginResponse);
        }

        /// <summary>
        /// Maps a device result code to display text. For example, 106 gives the wrong-credentials
        /// message, and an unlisted code such as 104 gives "Unknown code: 104". Codes 150, 515 and
        /// 522 also read as success here, but LoginAsync treats only 100 as success.
        /// </summary>
        private string GetLoginMessage(int code) => code switch
        {
            100 => "✅ OK - Login succeeded.",
            101 => "❌ Unknown error.",
            102 => "❌ This feature is not supported in the current version.",
            103 => "❌ Illegal request.",
            105 => "⚠️ The user is not logged in.",
            106 => "❌ Wrong username or password.",
            107 => "❌ The current user does not have permissions.",
            108 => "⚠️ Request timed out.",
            109 => "⚠️ No corresponding file was found.",
            117 => "❌ JSON format is incorrect.",
            136 => "❌ CGI format error.",
            150 => "✅ Operation successful; device needs restart.",
            202 => "⚠️ There is no login session.",
            203 => "❌ Wrong password.",
            205 => "❌ The username is incorrect.",
            206 => "❌ The username is locked.",
            207 => "❌ The username is blacklisted.",
            208 => "⚠️ The username is already in use.",
            209 => "⚠️ Invalid input.",
            210 => "⚠️  Duplicate entry.",
            211 => "⚠️ No such object found.",
            212 => "⚠️ Object does not exist.",
            213 => "⚠️ The target is currently in use.",
            214 => "⚠️ Permission subset exceeds allowed range.",
            215 => "❌ Password invalid.",
            216 => "❌ Passwords do not match.",
            217 => "⚠️ Reserved account.",
            218 => "⚠️ Trial period has ended.",
            219 => "⚠️ Too many attempts for security question.",
            220 => "⚠️ Incorrect security question answer.",
            221 => "⚠️ Too many restore attempts.",
            222 => "⚠️ Incorrect restore verification code.",
            502 => "❌ Invalid command.",
            503 => "⚠️ Intercom already on.",
            504 => "⚠️ Intercom not started.",
            511 => "⚠️ Upgrade already started.",
            512 => "⚠️ Upgrade not started.",
            513 => "❌ Upgrade data error.",
            514 => "❌ Upgrade failed.",
            515 => "✅ Upgrade successful.",
            516 => "⚠️ Device or server busy.",
            517 => "⚠️ Upgrade started elsewhere.",
            521 => "❌ Restore default failed.",
            522 => "✅ Device needs reboot.",
            523 => "❌ Default configuration invalid.",
            602 => "⚠️ Application needs restart.",
            603 => "⚠️ System reboot required.",
            604 => "❌ File write error.",
            605 => "❌ Feature not supported.",
            606 => "❌ Validation failed.",
            607 => "❌ Configuration parsing error.",
            609 => "❌ Configuration not found.",
            _ => $"⚠️ Unknown code: {code}"
        };

    }
}
