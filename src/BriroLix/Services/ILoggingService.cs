namespace BriroLix.Services;

/// <summary>
/// Global logging service abstraction for all app operations
/// </summary>
public interface ILoggingService
{
    // Synchronous methods (for simple cases)
    void LogInfo(string message);
    void LogWarning(string message);
    /// <summary>
    /// ex is optional; pass it so the stack trace is logged with the message.
    /// </summary>
    void LogError(string message, Exception? ex = null);
    void LogDebug(string message);

    // Asynchronous methods (for async operations)
    Task LogInfoAsync(string message);
    Task LogWarningAsync(string message);
    Task LogErrorAsync(string message, Exception? ex = null);
    Task LogDebugAsync(string message);
}
