using System.IO;

namespace BriroLix.Services;

/// <summary>
/// Appends timestamped lines to SPCApplication.log under the common application data folder, the
/// log that the bug report attaches. A failed write is swallowed so that logging never throws to
/// the caller.
/// </summary>
public class FileLoggingService : ILoggingService
{
    private static readonly object _lock = new();

    private static readonly string LogFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "onvif camera service",
        "ONVIF Camera Services",
        "SPCApplication.log");

    public void LogInfo(string message) => Write("INFO", message, null);
    public void LogWarning(string message) => Write("WARN", message, null);
    public void LogError(string message, Exception? ex = null) => Write("ERROR", message, ex);
    public void LogDebug(string message) => Write("DEBUG", message, null);

    public Task LogInfoAsync(string message) => Task.Run(() => LogInfo(message));
    public Task LogWarningAsync(string message) => Task.Run(() => LogWarning(message));
    public Task LogErrorAsync(string message, Exception? ex = null) => Task.Run(() => LogError(message, ex));
    public Task LogDebugAsync(string message) => Task.Run(() => LogDebug(message));

    private static void Write(string level, string message, Exception? ex)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            if (ex != null)
                line += Environment.NewLine + ex;

            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
        }
        catch
        {
            // Logging must never break the operation that logs.
        }
    }
}
