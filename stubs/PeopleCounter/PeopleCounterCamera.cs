// Stand-in for one people-counting camera, which these machines lack. It listens on
// http://<ip>:80/ for the IP it is given (127.0.0.2, 127.0.0.3, ...), has the user name, password
// and host name it is given, and holds entry, exit and pass events with their local times. It
// answers the CGI requests that UpgradeService, CustomerFlowService and DeviceChecker send, and no
// more: login.cgi (salt and login, in both JSON dialects), getinfo.cgi (CustomerFlowData counts,
// reset and clear) and getconfig.cgi (NetWork.NetCommon).
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PeopleCounter;

public enum FlowKind { Enter, Exit, Pass }

public record FlowEvent(DateTime Time, FlowKind Kind);

public sealed class PeopleCounterCamera : IDisposable
{
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

    private readonly string _ip;
    private readonly string _userName;
    private readonly string _password;
    private readonly string _hostName;
    private readonly List<FlowEvent> _events;
    private readonly HashSet<string> _issuedSalts = new();
    private readonly HashSet<string> _loggedInSalts = new();
    private readonly object _lock = new();
    private readonly HttpListener _listener = new();

    public PeopleCounterCamera(string ip, string userName, string password, string hostName, IEnumerable<FlowEvent> events)
    {
        _ip = ip;
        _userName = userName;
        _password = password;
        _hostName = hostName;
        _events = events.ToList();
        _listener.Prefixes.Add($"http://{ip}:80/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        try
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = context.Request.Url!.AbsolutePath;
            JsonObject? reply;

            if (context.Request.HttpMethod == "GET")
                reply = new JsonObject();
            else
            {
                var request = JsonNode.Parse(body)!.AsObject();
                lock (_lock)
                {
                    reply = path switch
                    {
                        "/cgi-bin/login.cgi" => Login(request),
                        "/cgi-bin/getinfo.cgi" => GetInfo(request),
                        "/cgi-bin/getconfig.cgi" => GetConfig(request),
                        _ => null
                    };
                }
            }

            if (reply == null)
                context.Response.StatusCode = 404;
            else
            {
                var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes);
            }
        }
        catch (Exception)
        {
            context.Response.StatusCode = 400;
        }
        context.Response.Close();
    }

    /// <summary>
    /// CustomerFlowService speaks {"name": ...} with camelCase fields; UpgradeService speaks
    /// {"Function": ...} with UserName, Salt and PWD.
    /// </summary>
    private JsonObject Login(JsonObject request)
    {
        string? call = (string?)request["name"] ?? (string?)request["Function"];
        if (call == "GetSalt")
        {
            string salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            _issuedSalts.Add(salt);
            return new JsonObject { ["Ret"] = 100, ["Salt"] = salt };
        }

        if (call == "Login")
        {
            string? user = (string?)request["userName"] ?? (string?)request["UserName"];
            string? salt = (string?)request["salt"] ?? (string?)request["Salt"];
            string? hash = (string?)request["password"] ?? (string?)request["PWD"];

            bool ok = user == _userName && salt != null && _issuedSalts.Contains(salt)
                      && hash == Fold(Md5Hex(salt + Fold(Md5Hex(_password))));
            if (ok)
                _loggedInSalts.Add(salt!);
            return new JsonObject { ["Ret"] = ok ? 100 : 106 };
        }

        return new JsonObject { ["Ret"] = 103 };
    }

    private JsonObject GetInfo(JsonObject request)
    {
        if (!IsLoggedIn(request))
            return new JsonObject { ["Ret"] = 105 };

        var action = request["action"]!.AsObject();
        string? name = (string?)action["name"];
        switch (name)
        {
            case "GetInOutCount":
            {
                var begin = ParseTime(action);
                int minutes = (int)action["countCycles"]!;
                int bins = (int)action["cycleNum"]!;
                var starts = Enumerable.Range(0, bins + 1).Select(i => begin.AddMinutes((double)i * minutes)).ToList();
                return Counts(name, starts);
            }
            case "GetYearReportByM":
            {
                var january = new DateTime(ParseTime(action).Year, 1, 1);
                int months = (int)action["cycleNum"]!;
                var starts = Enumerable.Range(0, months + 1).Select(i => january.AddMonths(i)).ToList();
                return Counts(name, starts);
            }
            case "ResetFlowOsd":
                return new JsonObject { ["Ret"] = 100, ["Name"] = "CustomerFlowData" };
            case "ClearInOutCount":
                _events.Clear();
                return new JsonObject { ["Ret"] = 100, ["Name"] = "CustomerFlowData" };
            default:
                return new JsonObject { ["Ret"] = 102 };
        }
    }

    private JsonObject GetConfig(JsonObject request)
    {
        if (!IsLoggedIn(request))
            return new JsonObject { ["Ret"] = 105 };

        // The IP as 8 hex digits with the first octet in the lowest byte.
        var octets = IPAddress.Parse(_ip).GetAddressBytes();
        string hexIp = "0x" + string.Concat(octets.Reverse().Select(b => b.ToString("X2")));
        return new JsonObject
        {
            ["Ret"] = 100,
            ["NetWork.NetCommon"] = new JsonObject { ["HostName"] = _hostName, ["HostIP"] = hexIp }
        };
    }

    private bool IsLoggedIn(JsonObject request)
    {
        string? salt = (string?)request["security"];
        return salt != null && _loggedInSalts.Contains(salt);
    }

    private static DateTime ParseTime(JsonObject action)
        => DateTime.ParseExact((string)action["beginTime"]!, TimeFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// One count per bin, bin i running from starts[i] up to, not including, starts[i + 1].
    /// </summary>
    private JsonObject Counts(string action, List<DateTime> starts)
    {
        JsonArray CountOf(FlowKind kind)
        {
            var counts = new JsonArray();
            for (int i = 0; i + 1 < starts.Count; i++)
                counts.Add(_events.Count(e => e.Kind == kind && e.Time >= starts[i] && e.Time < starts[i + 1]));
            return counts;
        }

        return new JsonObject
        {
            ["Ret"] = 100,
            ["Name"] = "CustomerFlowData",
            ["CustomerFlowData"] = new JsonObject
            {
                ["Action"] = action,
                ["FlowEnterCount"] = CountOf(FlowKind.Enter),
                ["FlowLeaveCount"] = CountOf(FlowKind.Exit),
                ["FlowPassCount"] = CountOf(FlowKind.Pass)
            }
        };
    }

    private static string Md5Hex(string text)
        => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// The MD5_8 form: each pair of digest bytes summed modulo 62, written as 0-9, A-Z, a-z.
    /// </summary>
    private static string Fold(string md5Hex)
    {
        const string alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        var digest = Convert.FromHexString(md5Hex);
        var sb = new StringBuilder(8);
        for (int i = 0; i < 8; i++)
            sb.Append(alphabet[(digest[2 * i] + digest[2 * i + 1]) % 62]);
        return sb.ToString();
    }
}
