using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Appends log lines to the server's log file in the logs folder; also the sink of ASP.NET Core's
/// logging.
/// </summary>
public class FileLoggerWriter : ILoggerProvider
{
    private readonly object _syncRoot = new();

    /// <summary>
    /// Creates the folder up front so the first append does not fail on a missing directory.
    /// </summary>
    public FileLoggerWriter(string logsDir)
    {
        Directory.CreateDirectory(logsDir);
        FilePath = Path.Combine(logsDir, "TimeTrackingServer.log");
    }

    public string FilePath { get; }

    public void Write(string level, string category, string message)
    {
        // The lock keeps lines from concurrent threads whole. The file is opened and closed on
        // every write.
        lock (_syncRoot)
        {
            // Local time, not UTC.
            File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {category}: {message}{Environment.NewLine}");
        }
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>
    /// No file handle is held, so there is nothing to release.
    /// </summary>
    public void Dispose()
    {
    }

    private class FileLogger : ILogger
    {
        private readonly FileLoggerWriter _writer;
        private readonly string _category;

        public FileLogger(FileLoggerWriter writer, string category)
        {
            _writer = writer;
            _category = category;
        }

        /// <summary>
        /// Scopes are not supported.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Debug and Trace are always dropped, whatever the configured filters say.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (IsEnabled(logLevel))
                _writer.Write(logLevel.ToString(), _category, formatter(state, exception) + (exception == null ? "" : Environment.NewLine + exception));
        }
    }
}

public static class ApplicationLog
{
    /// <summary>
    /// Null until Initialize; writes before then are dropped silently.
    /// </summary>
    public static FileLoggerWriter Writer { get; private set; }

    public static void Initialize(FileLoggerWriter writer) => Writer = writer;

    /// <summary>
    /// Without args the text is written as is, so braces in a plain message never reach
    /// string.Format.
    /// </summary>
    public static void WriteInfo(string format, params object[] args) =>
        Writer?.Write("Information", "Application", args.Length == 0 ? format : string.Format(format, args));

    public static void WriteInfo(object entry) => WriteInfo(entry.ToString());

    public static void WriteError(Exception e) => Writer?.Write("Error", "Application", e.ToString());
}
