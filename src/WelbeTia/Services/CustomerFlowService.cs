/*
 * Talks to a counting device by sending JSON POSTs over HTTP to its cgi-bin endpoints. Most public
 * calls follow one chain: GetSaltAsync fetches a salt from login.cgi, LoginAsync sends a password
 * hashed with that salt, and the real request then goes through PostJsonAsync with the same salt
 * in its security field. GetInOutCountAsync and GetInOutCountYearlyAsync skip the salt and login
 * steps and send whatever salt the caller passes. The private helpers log and rethrow, so a failed
 * step stops the chain. The public calls turn such a failure into a logged null, except that
 * GetPeopleIpsAsync silently skips any host that fails.
 */
using BriroLix.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelbeTia.Services
{
    public class CustomerFlowService
    {
        /// <summary>
        /// One shared HttpClient carries every salt, login and data request, and this class never
        /// disposes it.
        /// </summary>
        private readonly HttpClient _client;
        private readonly string _user;
        private readonly string _password;
        /// <summary>
        /// These are the fallbacks used when a host or port argument is null; GetPeopleIpsAsync
        /// ignores _defaultPort.
        /// </summary>
        private readonly string _defaultHost;
        private readonly int _defaultPort;
        private readonly ILoggingService _logger;

        /// <summary>
        /// The stored user and password are used by GetPeopleIpsAsync and GetYearReportByMAsync; the
        /// reset and clear calls take their own credentials instead.
        /// </summary>
        public CustomerFlowService(
            ILoggingService logging,
            HttpClient client,
            string user,
            string password,
            string defaultHost = "192.168.0.141",
            int defaultPort = 80)
        {
            _client = client;
            _user = user;
            _password = password;
            _defaultHost = defaultHost;
            _defaultPort = defaultPort;
            _logger = logging;
        }

        // ---------- Public APIs ----------
        public async Task<string> ResetFlowOsdAsync(string host = null, int? port = null,
                                                    string username = "", string password = "", CancellationToken ct = default)
        {
            try
            {
                // A null host or port falls back to the constructor defaults, while an empty host
                // string is used as given.
                var targetHost = host ?? _defaultHost;
                var targetPort = port ?? _defaultPort;

                // Each call fetches a fresh salt and uses it three times: inside the login hash,
                // as the login's salt field, and as the security field of the request below.
                var salt = await GetSaltAsync(targetHost, targetPort);
                await LoginAsync(targetHost, targetPort, username, password, salt);

                var payload = new
                {
                    name = "CustomerFlowData",
                    action = new { name = "ResetFlowOsd" },
                    security = salt
                };

                // Returns the device's raw response body; any failure in the salt, login or post
                // step is rethrown into the catch below, which returns null.
                return await PostJsonAsync(targetHost, targetPort, "cgi-bin/getinfo.cgi", payload);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error on ResetFlowOsdAsync()", ex);
                return null;
            }
        }

        public async Task<string> ClearInOutCountAsync(string host = null, int? port = null,
                                                       string username = "", string password = "", CancellationToken ct = default)
        {
            try
            {
                var targetHost = host ?? _defaultHost;
                var targetPort = port ?? _defaultPort;

                // This is the same salt, login and post sequence as ResetFlowOsdAsync; only the
                // action name differs.
                var salt = await GetSaltAsync(targetHost, targetPort);
                await LoginAsync(targetHost, targetPort, username, password, salt);

                var payload = new
                {
                    name = "CustomerFlowData",
                    action = new { name = "ClearInOutCount" },
                    security = salt
                };

                return await PostJsonAsync(targetHost, targetPort, "cgi-bin/getinfo.cgi", payload);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error on ClearInOutCountAsync()", ex);
                return null;
            }
        }

        /// <summary>
        /// Neither a salt request nor a login is sent, so the caller must supply a salt from an
        /// earlier login; a null salt is serialized as a JSON null security field.
        /// </summary>
        public async Task<string> GetInOutCountAsync(DateTimeOffset beginTime, int countCycles, int cycleNum, string host = null, string salt = null)
        {
            try
            {
                var targetHost = host ?? _defaultHost;
                // The port here is always _defaultPort, because this method takes no port
                // argument.
                var targetPort = _defaultPort;

                // Only the clock time of beginTime is formatted, so its offset is dropped from
                // what the device receives.
                var payload = new
                {
                    name = "CustomerFlowData",
                    action = new
                    {
                        name = "GetInOutCount",
                        beginTime = beginTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        countCycles = countCycles,
                        cycleNum = cycleNum
                    },
                    security = salt
                };

                return await PostJsonAsync(targetHost, targetPort, "cgi-bin/getinfo.cgi", payload);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error on GetInOutCountAsync()", ex);
                return null;
            }
        }

        public async Task<string> GetInOutCountYearlyAsync(string host = null, string salt = null)
        {
            try
            {
                var targetHost = host ?? _defaultHost;
                var targetPort = _defaultPort;

                // Like GetInOutCountAsync this sends no login; the begin time is the local current
                // time and the month count is fixed at 12.
                var payload = new
                {
                    name = "CustomerFlowData",
                    action = new
                    {
                        name = "GetYearReportByM",
                        beginTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        cycleNum = 12
                    },
                    security = salt
                };

                return await PostJsonAsync(targetHost, targetPort, "cgi-bin/getinfo.cgi", payload);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in GetInOutCountYearlyAsync()", ex);
                return null;
            }
        }

        public async Task<List<string>> GetPeopleIpsAsync(IEnumerable<string> hosts)
        {
            try
            {
                // Port 80 is fixed here, whatever port the constructor was given.
                int targetPort = 80;
                // The set drops duplicate addresses, so two hosts that report the same HostIP
                // produce one entry.
                var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Null or blank entries are skipped, and a null hosts sequence throws here, so the
                // outer catch logs it and returns null.
                foreach (var targetHost in hosts.Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    try
                    {
                        // Each host gets its own salt and a login with the stored credentials
                        // before its network configuration is read.
                        var salt = await GetSaltAsync(targetHost, targetPort);
                        await LoginAsync(targetHost, targetPort, _user, _password, salt);

                        var payloadConfig = new
                        {
                            name = "NetWork.NetCommon",
                            security = salt
                        };

                        var json = await PostJsonAsync(targetHost, targetPort, "cgi-bin/getconfig.cgi", payloadConfig);

                        // A body that is not JSON makes Parse throw, and the inner catch then
                        // skips this host.
                        using var doc = JsonDocument.Parse(json);
                        if (!doc.RootElement.TryGetProperty("NetWork.NetCommon", out var network))
                            continue;

                        // A missing HostName or HostIP property throws in GetProperty and skips
                        // the host, while a JSON null HostName becomes empty and fails the check
                        // below.
                        var hostName = network.GetProperty("HostName").GetString() ?? string.Empty;

                        // A host is kept only if its name contains People in any letter case, so a
                        // name like xpeople1 also matches.
                        if (!hostName.Contains("People", StringComparison.OrdinalIgnoreCase))
                            continue;

                        var hostIpHex = network.GetProperty("HostIP").GetString();   // e.g. "0x8D00A8C0"

                        // Values that don't convert come back null and are left out of the result.
                        var normalized = HexToIPv4LittleEndian(hostIpHex);
                        if (!string.IsNullOrEmpty(normalized))
                            result.Add(normalized);
                    }
                    catch
                    {
                        // Ignore per-host errors and continue
                    }
                }

                // The list order is not guaranteed to follow the order of the hosts, and the list
                // is empty if no host qualifies.
                return result.ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError("Error on GetPeopleIpsAsync()", ex);
                return null;
            }
        }

        private static string HexToIPv4LittleEndian(string? hex)
        {
            try
            {
                // Null or blank input, or anything other than exactly 8 characters after the
                // prefix, yields null; a non-hex digit makes Convert.ToByte throw, and the catch
                // turns that into null too.
                if (string.IsNullOrWhiteSpace(hex))
                    return null;

                // Trim "0x" / "0X"
                if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    hex = hex[2..];

                if (hex.Length != 8)
                    return null;

                // Little-endian: lowest byte first
                byte a3 = Convert.ToByte(hex.Substring(6, 2), 16);
                byte a2 = Convert.ToByte(hex.Substring(4, 2), 16);
                byte a1 = Convert.ToByte(hex.Substring(2, 2), 16);
                byte a0 = Convert.ToByte(hex.Substring(0, 2), 16);

                // Traced with the sample 0x8D00A8C0: after trimming, the pairs at offsets 6, 4, 2
                // and 0 are C0, A8, 00 and 8D, which gives 192.168.0.141.
                return $"{a3}.{a2}.{a1}.{a0}";
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<string> GetYearReportByMAsync(DateTime beginTime, MonthCount cycleNum = MonthCount.TwelveMonths, string host = null, int? port = null, CancellationToken ct = default)
        {
            try
            {
                // beginTime is formatted as it is, and its DateTimeKind is not converted.
                var targetHost = host ?? _defaultHost;
                var targetPort = port ?? _defaultPort;

                var salt = await GetSaltAsync(targetHost, targetPort);
                await LoginAsync(targetHost, targetPort, _user, _password, salt);

                // The enum's underlying integer value is sent as the number of months.
                int monthCount = (int)cycleNum;

                var payload = new
                {
                    name = "CustomerFlowData",
                    action = new
                    {
                        name = "GetYearReportByM",
                        beginTime = beginTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        cycleNum = monthCount
                    },
                    security = salt
                };

                return await PostJsonAsync(targetHost, targetPort, "cgi-bin/getinfo.cgi", payload);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error on GetYearReportByMAsync()", ex);
                return null;
            }
        }

        // ---------- Private helpers ----------
        private async Task<string> GetSaltAsync(string host, int port)
        {
            try
            {
                // The salt request goes to login.cgi, the same endpoint as the login, and is built
                // here directly rather than through PostJsonAsync.
                var uri = $"http://{host}:{port}/cgi-bin/login.cgi";

                // {"name":"GetSalt"}
                var payload = JsonSerializer.Serialize(new { name = "GetSalt" });

                using var request = new HttpRequestMessage(HttpMethod.Post, uri)
                {
                    Version = new Version(1, 1),
                    Content = new StringContent(payload, Encoding.UTF8, "application/json")
                };

                var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                var body = await response.Content.ReadAsStringAsync();
                // The body is read before the status check. A non-success status still throws, and
                // the catch logs it and throws it on.
                response.EnsureSuccessStatusCode();

                // Device returns {"Ret":100,"Salt":"...",...}
                using var doc = JsonDocument.Parse(body);
                // GetProperty throws if Ret or Salt is absent, and 100 is the only Ret accepted as
                // success; either failure reaches the catch.
                int ret = doc.RootElement.GetProperty("Ret").GetInt32();
                if (ret != 100)
                    throw new InvalidOperationException($"GetSalt failed, Ret={ret}");

                // A JSON null Salt comes back as null, and the string concatenation in LoginAsync
                // then treats it as empty.
                return doc.RootElement.GetProperty("Salt").GetString();
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in GetSaltAsync(host: {Host}, port: {Port})", ex);
                // Thrown on, so no login or request is sent without a salt.
                throw;
            }
        }

        private async Task LoginAsync(string host, int port, string user, string password, string salt)
        {
            try
            {
                // Format per vendor: MD5_32(password) -> MD5_8(...) -> MD5_32(salt + that) -> MD5_8(...)
                var pwdMd5_32 = Md5_32(password);
                var pwdMd5_8 = Md5_8_FromMd5_32(pwdMd5_32);
                // The salt is placed before the 8-character password hash, and the same salt
                // string is also sent in the payload's salt field.
                var step2_input = salt + pwdMd5_8;
                // Each Md5_8 step turns a 32-character hex digest into 8 characters from 0-9, A-Z
                // and a-z, so finalHash8 has 8 characters when every step succeeds.
                var finalHash8 = Md5_8_FromMd5_32(Md5_32(step2_input));

                // {"name":"Login","userName":"...","salt":"...","password":"<MD5_8...>","passwordType":"MD5_8"}
                var payload = new
                {
                    name = "Login",
                    userName = user,
                    salt = salt,
                    password = finalHash8,
                    passwordType = "MD5_8"
                };

                var json = await PostJsonAsync(host, port, "cgi-bin/login.cgi", payload);

                using var doc = JsonDocument.Parse(json);
                // A Ret of 100 means success; any other value, or a missing Ret, throws and stops
                // the calling method before its request is posted.
                var ret = doc.RootElement.GetProperty("Ret").GetInt32();
                if (ret != 100)
                    throw new UnauthorizedAccessException($"Login failed, Ret={ret}");
            }
            catch (Exception ex)
            {
                // Logged and thrown on, so the caller sends no request after a failed login.
                _logger.LogError("Error in LoginAsync(host: {Host}, port: {Port}, user: {User})", ex);
                throw;
            }
        }

        private async Task<string> PostJsonAsync(string host, int port, string relativePath, object payload)
        {
            try
            {
                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var uri = $"http://{host}:{port}/{relativePath}";

                using var request = new HttpRequestMessage(HttpMethod.Post, uri)
                {
                    Version = new Version(1, 1),
                    Content = content
                };

                // ResponseHeadersRead lets SendAsync return once the headers arrive, but
                // ReadAsStringAsync still reads the whole body before the status check, so the
                // error message can carry the device's reply.
                var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                var body = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"HTTP {(int)response.StatusCode} from device: {body}");

                return body; // likely JSON
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in PostJsonAsync(host: {Host}, port: {Port}, path: {Path})", ex);
                // Thrown on, so the public calls return null rather than an empty body.
                throw;
            }
        }

        // MD5 to 32 hex (lowercase)
        private static string Md5_32(string input)
        {
            try
            {
                // A null input throws in GetBytes and the catch returns null; an empty string
                // still hashes, giving 16 bytes and 32 lowercase hex characters.
                using var md5 = MD5.Create();
                var bytes = Encoding.UTF8.GetBytes(input);
                var hash = md5.ComputeHash(bytes);               // 16 bytes
                var hex = new StringBuilder(32);
                foreach (var b in hash)
                    hex.Append(b.ToString("x2")); // two hex chars per byte
                return hex.ToString();
            }
            catch (Exception)
            {
                return null;
            }

        }

        // Map the 16 MD5 bytes to 8 chars (mod 62 alphabet)
        private static string Md5_8_FromMd5_32(string md5_32_lower)
        {
            try
            {
                // First 16 bytes from the 32-hex
                var first16 = new byte[16];
                // Only the first 32 characters are read, so a longer input has its extra
                // characters ignored, while a shorter or null input throws in Substring and the
                // method returns null.
                for (int i = 0; i < 16; i++)
                    first16[i] = Convert.ToByte(md5_32_lower.Substring(i * 2, 2), 16);

                var result = new char[8];
                for (int i = 0; i < 8; i++)
                {
                    // Each output character comes from two adjacent bytes summed, a value from 0
                    // to 510 before the mod; for example, bytes 0x10 and 0x20 give 48 % 62 = 48.
                    int v = (first16[2 * i] + first16[2 * i + 1]) % 62;
                    // Values 0 to 9 map to '0' to '9', 10 to 35 map to 'A' to 'Z' ('7' is 55, and
                    // 55+10=65) and 36 to 61 map to 'a' to 'z' ('=' is 61, and 61+36=97), so 48
                    // becomes 'm'.
                    result[i] = v switch
                    {
                        <= 9 => (char)('0' + v),
                        <= 35 => (char)('7' + v),
                        _ => (char)('=' + v)
                    };
                }
                return new string(result);
            }
            catch (Exception)
            {
                return null;
            }
        }

    }
}
