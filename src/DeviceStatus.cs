using System.Net;

/// <summary>
/// One result per checked address; IsOnline is false unless a status came back, and ErrorMessage
/// and StatusCode stay null when the request succeeded or never answered respectively.
/// </summary>
public class DeviceStatus
{
    /// <summary>
    /// IP address that was checked (as string).
    /// </summary>
    public string Ip { get; set; } = "";

    /// <summary>
    /// True when the device is considered reachable for our check.
    /// For our rule, "reachable" means an HTTP GET to port 80 returned any HTTP status (1xx-5xx).
    /// </summary>
    public bool IsOnline { get; set; }

    /// <summary>
    /// Optional: any HTTP status received from the device (null when not reached).
    /// </summary>
    public HttpStatusCode? StatusCode { get; set; }

    /// <summary>
    /// Optional: error message when something went wrong (timeout, exception, etc).
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Duration spent checking this device.
    /// </summary>
    public TimeSpan Elapsed { get; set; }
}
