using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace StockTracker.Logging;

/// <summary>
/// The app's logging through Microsoft.Extensions.Logging, written to daily files in LogsFolder.
/// Loggers created before Initialize or after Shutdown discard what they are given.
/// </summary>
public static class AppLog
{
    private static ILoggerFactory _loggerFactory = NullLoggerFactory.Instance;

    public static string LogsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StockTracker", "Logs");

    public static void Initialize()
    {
        _loggerFactory = LoggerFactory.Create(builder => builder.AddFile(Path.Combine(LogsFolder, "StockTracker-{Date}.log")));
    }

    public static ILogger<T> CreateLogger<T>() => _loggerFactory.CreateLogger<T>();

    /// <summary>
    /// Disposing the factory flushes the file writer.
    /// </summary>
    public static void Shutdown()
    {
        ILoggerFactory loggerFactory = _loggerFactory;
        _loggerFactory = NullLoggerFactory.Instance;
        loggerFactory.Dispose();
    }
}
