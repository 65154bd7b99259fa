/*
 * Checks that FileLoggingService writes to the log file under the common application data folder,
 * both through the synchronous error call with an exception and through the asynchronous warning.
 */
using BriroLix.Services;

namespace WelbeTia.Tests;

public class LoggingTests
{
    [Fact]
    public async Task LogLinesReachTheFileThatTheBugReportAttaches()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "onvif camera service", "ONVIF Camera Services", "SPCApplication.log");
        // A fresh GUID marks this run's lines, so lines left in the shared file by earlier runs
        // cannot satisfy the asserts.
        var marker = Guid.NewGuid().ToString("N");
        ILoggingService logger = new FileLoggingService();

        logger.LogError("sync " + marker, new InvalidOperationException("boom " + marker));
        await logger.LogWarningAsync("async " + marker);

        var lines = File.ReadAllLines(path);
        Assert.Contains(lines, l => l.EndsWith("[ERROR] sync " + marker));
        Assert.Contains(lines, l => l.Contains("InvalidOperationException: boom " + marker));
        Assert.Contains(lines, l => l.EndsWith("[WARN] async " + marker));
    }
}
