/*
 * Each of the three methods checks IsEnabled for one fixed level, then forwards the template, the
 * arguments and, for warning and debug, the exception to the wrapped logger's Log call.
 */
using Microsoft.Extensions.Logging;

namespace Evviren.Common;

/// <summary>
/// Wraps an ILogger&lt;T&gt; and skips formatting when the level is disabled.
/// </summary>
public sealed class OptimizedLogger<T>
{
    private readonly ILogger<T> Logger;

    public OptimizedLogger(ILogger<T> logger)
    {
        Logger = logger;
    }

    public void LogInformation(string message, params object?[] args)
    {
        // A disabled level still costs the caller its args array, but Log and its template
        // formatting are skipped.
        if (Logger.IsEnabled(LogLevel.Information))
            Logger.Log(LogLevel.Information, message, args);
    }

    public void LogWarning(Exception? exception, string message, params object?[] args)
    {
        if (Logger.IsEnabled(LogLevel.Warning))
            Logger.Log(LogLevel.Warning, exception, message, args);
    }

    public void LogDebug(Exception? exception, string message, params object?[] args)
    {
        if (Logger.IsEnabled(LogLevel.Debug))
            Logger.Log(LogLevel.Debug, exception, message, args);
    }
}
