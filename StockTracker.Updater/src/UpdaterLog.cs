using System.Diagnostics;
using System.IO;

namespace StockTracker.Updater;

/// <summary>
/// Small file logger for Updater diagnostics.
/// </summary>
internal static class UpdaterLog
{
    /// <summary>
    /// Serializes appends within this process so concurrent writes do not interleave lines.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// Gets the active Updater log file path.
    /// </summary>
    public static string LogFilePath { get; } = Path.Combine(
        UpdaterPaths.LogsFolder,
        $"updater-{DateTime.Now:yyyyMMdd}.log");

    /// <summary>
    /// Writes a timestamped message to the Updater log.
    /// </summary>
    public static void Write(string message)
    {
        // Every line also goes to Trace, so the message survives even when the file append fails.
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
        Trace.WriteLine(line);

        try
        {
            lock (Sync)
            {
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
        }
        catch
        {
            // Logging should never block the updater flow.
        }
    }

    /// <summary>
    /// Writes an exception with context to the Updater log.
    /// </summary>
    public static void Write(Exception exception, string message)
    {
        // Formats the exception with ToString, which includes type, message and stack trace.
        Write($"{message}: {exception}");
    }
}
