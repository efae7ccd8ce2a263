/*
 * Turns log calls into error reports. Each logger fixes its minimum level from its category prefix
 * when created and drops calls below it. It shortens the message when the formatted text only
 * repeats the exception, then hands the entry to the reporter.
 */
using Microsoft.Extensions.Logging;

namespace Evtatec.Shared.Diagnostics;

/// <summary>
/// Forwards log entries of the app and its libraries to the error reporter.
/// </summary>
public sealed class ErrorReportingLoggerProvider(ErrorReporter reporter) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new ErrorReportingLogger(categoryName, reporter);

    public void Dispose()
    {
    }

    internal static LogLevel MinimumLevel(string category)
    {
        // Categories under System.Net.Http get None, which IsEnabled rejects at every level, so
        // they are never forwarded.
        if (category.StartsWith("System.Net.Http", StringComparison.Ordinal))
            return LogLevel.None;
        // The app's own categories pass from Warning up; all other categories pass only from Error
        // up.
        if (category.StartsWith("Evtatec", StringComparison.Ordinal))
            return LogLevel.Warning;
        return LogLevel.Error;
    }

    private sealed class ErrorReportingLogger(string category, ErrorReporter reporter) : ILogger
    {
        private readonly LogLevel minimum = MinimumLevel(category);

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= minimum;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            string message = formatter(state, exception);
            // An empty message, or one that is just the full exception text, becomes the short
            // exception message, while the full text still travels with the exception.
            if (exception is not null && (string.IsNullOrWhiteSpace(message) || message == exception.ToString()))
                message = exception.Message;

            // Only Warning, Error and Critical get past the filter, so the fallback arm handles
            // Error.
            var level = logLevel switch
            {
                LogLevel.Critical => Evtatec.Core.Contracts.ClientLogLevel.Critical,
                LogLevel.Warning => Evtatec.Core.Contracts.ClientLogLevel.Warning,
                _ => Evtatec.Core.Contracts.ClientLogLevel.Error,
            };
            reporter.Report(level, category, message, exception);
        }
    }
}
