/*
 * Runs LAN device discovery through a native cloud SDK and optionally checks whether each found
 * device needs a password. DiscoverAsync starts a search and waits until the SDK's search message
 * arrives or the timeout or cancellation fires. OnBusMessage parses each search payload into
 * device records stored in _found and completes the pending search. It also completes login
 * waiters keyed by sequence number, which ProbeAuthAsync uses to try a login per device. A
 * semaphore lets only one search per instance run at a time, because _found and _tcs are shared
 * with the callback.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using WelbeTia.Models;
using BriroLix.Services;

namespace WelbeTia.Services
{
    public class DeviceDetailServices : IDeviceDetailServices, IDisposable
    {
        /// <summary>
        /// XCloudSDK_Init runs once per process for all instances; the flag is set only after
        /// success, so a failed init is retried by the next constructor.
        /// </summary>
        private static readonly object _initLock = new object();
        private static bool _sdkInitialized;

        /// <summary>
        /// Kept in a field so the delegate stays reachable while the native SDK may still call it;
        /// a delegate collected by the GC would leave the SDK with a dead callback.
        /// </summary>
        private readonly XCloudSdk.XsdkMessageCallback _busCallback;
        /// <summary>
        /// SDK user handle used for every search and login call; Dispose sets it back to 0.
        /// </summary>
        private int _hUser;

        /// <summary>
        /// Completed by the first search message from the SDK, or by the timeout or cancellation
        /// registration in DiscoverAsync.
        /// </summary>
        private TaskCompletionSource<bool>? _tcs;
        // One search at a time: a search fills _found and _tcs, which the bus callback writes.
        private readonly SemaphoreSlim _searchGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Holds the latest search payload and is cleared when each search starts.
        /// </summary>
        private string? _lastRawJson;
        private readonly ILoggingService _logger;
        public DeviceDetailServices(ILoggingService logger)
        {
            _logger = logger;
            lock (_initLock)
            {
                if (!_sdkInitialized)
                {
                    var rcInit = XCloudSdk.XCloudSDK_Init("{}");
                    if (rcInit != 0)
                        throw new InvalidOperationException($"XCloudSDK_Init failed rc={rcInit}");
                    _sdkInitialized = true;
                }
            }

            _busCallback = OnBusMessage;
            _hUser = XCloudSdk.XCloudSDK_RegisterCallback(_busCallback, IntPtr.Zero);
            if (_hUser <= 0)
                throw new InvalidOperationException("XCloudSDK_RegisterCallback failed");
        }

        // ---- 1) Chỉ dò LAN ----
        public async Task<IReadOnlyList<DiscoveredDeviceDto>> DiscoverAsync(
            int timeoutMs,
            int seq = 0,
            bool checkAuth = false,
            CancellationToken ct = default)
        {
            await _searchGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Clamped to 2000..10000 ms, e.g. 500 becomes 2000 and 15000 becomes 10000.
                if (timeoutMs < 2000) timeoutMs = 2000; if (timeoutMs > 10000) timeoutMs = 10000;
                // Results from an earlier search are dropped so each call reports only this
                // search; an overlapping call on one instance waits for this one to end.
                _found.Clear();
                _lastRawJson = null;
                _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                // A nonzero rc throws into the catch below, so the caller gets null rather than a
                // list.
                var rc = XCloudSdk.XCloudSDK_Device_SearchDevices(_hUser, timeoutMs, seq);
                if (rc != 0)
                    throw new InvalidOperationException($"XCloudSDK_Device_SearchDevices rc={rc}");

                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The wait allows 500 ms beyond the SDK timeout, e.g. 6000 becomes 6500 ms.
                    cts.CancelAfter(TimeSpan.FromMilliseconds(timeoutMs + 500));
                    // Timeout and caller cancellation complete the task with true instead of
                    // cancelling it, so the method returns whatever devices were collected rather
                    // than throwing.
                    using (cts.Token.Register(() => _tcs?.TrySetResult(true)))
                        await _tcs.Task.ConfigureAwait(false);
                }

                // The list is copied here, so later callback writes to _found do not change it.
                var list = _found.Values.OrderBy(d => d.ip).ThenBy(d => d.HostName).ToList();

                if (!checkAuth || list.Count == 0) return list;

                // Giới hạn song song để không làm oán SDK
                var throttle = new SemaphoreSlim(3);
                var tasks = list.Select(async d =>
                {
                    await throttle.WaitAsync(ct);
                    try
                    {
                        // Each probe tries its candidates with 3 seconds apiece; an exception
                        // leaves RequiresPassword null, meaning unknown.
                        d.RequiresPassword = await ProbeAuthAsync(d, TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
                    }
                    catch
                    {
                        d.RequiresPassword = null;
                    }
                    finally
                    {
                        throttle.Release();
                    }
                });
                await Task.WhenAll(tasks).ConfigureAwait(false);
                return list;
            }
            catch (Exception ex)
            {
                // Any failure is logged and null is returned in place of a list.
                _logger.LogError("Error on DiscoverAsync()" + ex);
            }
            finally
            {
                // The gate is released on every path, including failures, so the next search can
                // start.
                _searchGate.Release();
            }

            return null;
        }

        // ---- 2) Tìm đúng 1 thiết bị theo IP + (tùy chọn) kiểm tra mật khẩu ----
        public async Task<DiscoveredDeviceDto?> FindByIpAsync(
            string ip,
            int timeoutMs = 6000,
            bool checkAuth = true,
            CancellationToken ct = default)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ip)) return null;
                // A full discovery is run, and the match is made against the dotted address text
                // that ParseHexIp produced, so ip must be in that form.
                var list = await DiscoverAsync(timeoutMs, 0, checkAuth: false, ct); // quét nhanh trước
                var match = list.FirstOrDefault(d => string.Equals(d.ip, ip, StringComparison.OrdinalIgnoreCase));
                if (match == null) return null;

                if (checkAuth)
                {
                    try
                    {
                        // The probe here allows 4 seconds per candidate, longer than the 3 seconds
                        // used by DiscoverAsync.
                        match.RequiresPassword = await ProbeAuthAsync(match, TimeSpan.FromSeconds(4), ct).ConfigureAwait(false);
                    }
                    catch
                    {
                        match.RequiresPassword = null;
                    }
                }

                return match;
            }
            catch (Exception ex)
            {
                _logger.LogError("Error on FindByIpAsync()" + ex);
            }

            return null;
        }

        // ---------------- info bus ----------------
        private readonly ConcurrentDictionary<string, DiscoveredDeviceDto> _found
            = new(StringComparer.OrdinalIgnoreCase);

        // DevLogin waiters
        private readonly ConcurrentDictionary<int, TaskCompletionSource<int>> _loginWaiters
            = new ConcurrentDictionary<int, TaskCompletionSource<int>>();

        // seq cho login thủ công (khác 0)
        private int _seqCounter = 1000;

        /// <summary>
        /// Invoked by the SDK for every message on the registered handle and returns 0 in all
        /// cases.
        /// </summary>
        private int OnBusMessage(int hObject, int nMsgId, int nParam1, int nParam2, int nParam3,
            string szString, IntPtr pObject, long lParam, int nSeq, IntPtr pUserData, IntPtr pMsg)
        {
            // Search result
            if (nMsgId == XCloudSdk.ESXSDK_ON_SEARCH_DEVICES)
            {
                try
                {
                    // The UTF-8 text at pObject is preferred; szString is used only when pObject
                    // is zero.
                    var json = PtrToStringUtf8(pObject) ?? szString;
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        _lastRawJson = json;
                        foreach (var obj in ExtractDevices(json))
                        {
                            // Devices are keyed by MAC, else serial, else IP; a device with none
                            // of these gets a fresh GUID so it never overwrites another, while a
                            // repeated key replaces the earlier record.
                            var key = obj.Mac ?? obj.Serial ?? obj.ip ?? Guid.NewGuid().ToString("N");
                            _found[key] = obj;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error on OnBusMessage()" + ex);
                }
                finally
                {
                    // Runs even when parsing fails, so a bad payload still ends the wait in
                    // DiscoverAsync.
                    _tcs?.TrySetResult(true);
                }
            }

            // DevLogin result (seq = nSeq, kết quả nParam1: 0 = OK, != 0 = fail)
            if (_loginWaiters.TryGetValue(nSeq, out var waiter))
            {
                // Any message whose nSeq matches a pending login, whatever its id, completes that
                // waiter with nParam1; TryRemove makes sure only one message completes it.
                if (_loginWaiters.TryRemove(nSeq, out var removed))
                    removed.TrySetResult(nParam1);
            }

            return 0;
        }


        // ---------------- probe auth ----------------
        private async Task<bool?> ProbeAuthAsync(DiscoveredDeviceDto d, TimeSpan timeout, CancellationToken ct)
        {
            // Returns true when a login is rejected, false when it succeeds, and null when no
            // candidate gives an answer.
            try
            {
                // candidate devIDs: ưu tiên serial/mac; nếu không có thì 'ip:port'; rồi productId/hostName
                var candidates = new List<string>(6);
                void add(string? v)
                {
                    if (!string.IsNullOrWhiteSpace(v)) candidates.Add(v!);
                }

                add(d.Serial);
                add(d.Mac);
                add(d.ip);
                if (!string.IsNullOrWhiteSpace(d.ip) && d.TcpPort is int p && p > 0)
                    candidates.Add($"{d.ip}:{p}");
                add(d.ProductId);
                add(d.HostName);

                // A device with no usable identifier cannot be probed, so the result is unknown.
                if (candidates.Count == 0) return null;

                // Case-insensitive duplicates are removed, keeping the first occurrence and its
                // position.
                foreach (var devId in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Xoá user/pwd đã lưu (nếu có) để ép popup hỏi
                        XCloudSdk.XCloudSDK_Device_SetLocalUserNameAndPwd(devId, string.Empty, string.Empty);
                    }
                    catch
                    {
                    }

                    // Counter values start at 1001 and are unique across concurrent probes, which
                    // keeps them from colliding with the search's default seq of 0.
                    var seq = Interlocked.Increment(ref _seqCounter);
                    var waiter = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // The waiter is registered before DevLogin so a reply that arrives at once
                    // still finds it.
                    _loginWaiters[seq] = waiter;

                    var rc = XCloudSdk.XCloudSDK_Device_DevLogin(_hUser, devId, seq);
                    // rc != 0 => không tạo request; thử candidate khác
                    if (rc != 0)
                    {
                        _loginWaiters.TryRemove(seq, out _);
                        continue;
                    }

                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The timeout applies per candidate, so a probe can last up to the candidate
                    // count times the timeout.
                    cts.CancelAfter(timeout);

                    try
                    {
                        using (cts.Token.Register(() => waiter.TrySetCanceled()))
                        {
                            int result = await waiter.Task.ConfigureAwait(false);
                            // A successful login is logged out again so the probe leaves no
                            // session open.
                            if (result == 0)
                            {
                                try
                                {
                                    XCloudSdk.XCloudSDK_Device_DevLogout(devId);
                                }
                                catch
                                {
                                }
                            }

                            // The first candidate that gets an answer decides the result; any
                            // nonzero code counts as requiring a password.
                            return result != 0;
                        }
                    }
                    catch
                    {
                        // timeout/cancel => thử candidate tiếp theo; the waiter that got no reply
                        // is removed.
                        _loginWaiters.TryRemove(seq, out _);
                        continue;
                    }
                }

                // Every candidate either failed to start a login or timed out.
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError("Error on ProbeAuthAsync()", ex);
            }

            return null;
        }

        /// <summary>
        /// Finds device objects at any depth of the search JSON; JsonDocument.Parse throws on
        /// malformed text, and OnBusMessage catches that.
        /// </summary>
        private static IEnumerable<DiscoveredDeviceDto> ExtractDevices(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var list = new List<DiscoveredDeviceDto>();
            void Walk(JsonElement el)
            {
                switch (el.ValueKind)
                {
                    case JsonValueKind.Object:
                        // An object is treated as a device if it has a HostIP, MAC or HostName
                        // property, matched case-insensitively.
                        if (el.TryGetPropertyIgnoreCase("HostIP", out _) ||
                            el.TryGetPropertyIgnoreCase("MAC", out _) ||
                            el.TryGetPropertyIgnoreCase("HostName", out _))
                        {
                            var obj = MapDevice(el);
                            if (obj != null) list.Add(obj);
                        }

                        // Recursion continues into the children of a matched object as well, so
                        // nested device objects are also collected.
                        foreach (var prop in el.EnumerateObject())
                            Walk(prop.Value);
                        break;
                    case JsonValueKind.Array:
                    {
                        foreach (var item in el.EnumerateArray()) Walk(item);
                    }
                        break;
                }
            }

            Walk(doc.RootElement);
            // Duplicates are dropped using the same key order as _found, keeping the first one
            // seen; keyless devices get distinct GUIDs and are never merged.
            return list
                .GroupBy(d => d.Mac ?? d.Serial ?? d.ip ?? Guid.NewGuid().ToString("N"),
                    StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First());
        }

        /// <summary>
        /// Copies every field into plain strings and ints, so the result stays valid after the
        /// JsonDocument is disposed.
        /// </summary>
        private static DiscoveredDeviceDto? MapDevice(JsonElement obj)
        {
            string? S(string name) => obj.TryGetPropertyIgnoreCase(name, out var v) ? v.GetStringSafe() : null;
            int? I(string name) => obj.TryGetPropertyIgnoreCase(name, out var v) ? v.GetIntSafe() : null;

            var dto = new DiscoveredDeviceDto
            {
                HostName = S("HostName"),
                Mac = NormalizeMac(S("MAC")),
                Serial = S("SN"),
                ProductId = S("Pid"),
                Version = S("Version"),
                BuildDate = S("BuildDate"),
                OtherFunction = S("OtherFunction"),
                ip = ParseHexIp(S("HostIP")),
                Gateway = ParseHexIp(S("GateWay")),
                SubnetMask = ParseHexIp(S("Submask")),
                HttpPort = I("HttpPort"),
                TcpPort = I("TCPPort"),
                UdpPort = I("UDPPort"),
                SslPort = I("SSLPort"),
                MonMode = S("MonMode"),
                ChannelNum = I("ChannelNum"),
                DeviceType = I("DeviceType")
            };
            // HostIP counts only if it parsed, so an object whose only identifier is a malformed
            // HostIP is dropped.
            if (dto.Mac == null && dto.ip == null && dto.HostName == null) return null;
            return dto;
        }

        // ---------------- helpers ----------------
        private static string? PtrToStringUtf8(IntPtr p)
        {
            // A zero pointer gives null, which lets the caller fall back to szString.
            if (p == IntPtr.Zero) return null;
            try
            {
                return Marshal.PtrToStringUTF8(p);
            }
            catch
            {
            }

            var bytes = new List<byte>(256);
            for (int i = 0;; i++)
            {
                byte b = Marshal.ReadByte(p, i);
                if (b == 0) break;
                bytes.Add(b);
                // Reading stops at the first zero byte or after about one million bytes.
                if (i > 1_000_000) break;
            }

            try
            {
                return Encoding.UTF8.GetString(bytes.ToArray());
            }
            catch
            {
                return Encoding.Default.GetString(bytes.ToArray());
            }
        }

        /// <summary>
        /// Dashes become colons and letters become lower case, e.g. " 0A-1B " becomes "0a:1b", so
        /// MAC keys from different formats compare equal.
        /// </summary>
        private static string? NormalizeMac(string? mac)
        {
            mac = mac?.Trim();
            if (string.IsNullOrWhiteSpace(mac)) return null;
            return mac.Replace('-', ':').ToLowerInvariant();
        }

        private static string? ParseHexIp(string? hex)
        {
            hex = hex?.Trim();
            if (string.IsNullOrEmpty(hex)) return null;

            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                hex = hex[2..];
            // Only exactly eight hex digits, after an optional 0x, are accepted; anything else
            // gives null.
            if (hex.Length != 8) return null;

            uint v;
            try
            {
                // Non-hex characters make the conversion throw, which also gives null.
                v = Convert.ToUInt32(hex, 16);
            }
            catch
            {
                return null;
            }

            // little-endian: "0A0011AC" -> 172.17.0.10
            byte a = (byte)(v & 0xFF);
            // The low byte becomes the first octet; be is the same bytes in reverse order.
            byte b = (byte)((v >> 8) & 0xFF);
            byte c = (byte)((v >> 16) & 0xFF);
            byte d = (byte)((v >> 24) & 0xFF);

            var le = $"{a}.{b}.{c}.{d}";
            var be = $"{d}.{c}.{b}.{a}";

            // Only the first octet is checked: 10, 172 or 192 count as private here.
            bool IsPrivate(string ip)
            {
                if (!IPAddress.TryParse(ip, out var ipa)) return false;
                var bytes = ipa.GetAddressBytes();
                return bytes[0] switch
                {
                    10 => true,
                    172 => true,
                    192 => true,
                    _ => false
                };
            }

            if (IsPrivate(le)) return le;
            if (IsPrivate(be)) return be;
            return le;
        }

        /// <summary>
        /// Unregisters the callback handle once and sets it to 0, so repeated calls do nothing; the
        /// process-wide SDK init is left in place.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_hUser > 0)
                {
                    XCloudSdk.XCloudSDK_UnRegister(_hUser);
                    _hUser = 0;
                }
            }
            catch
            {
            }
        }
    }
}
