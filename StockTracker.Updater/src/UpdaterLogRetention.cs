using System.IO;

namespace StockTracker.Updater;

/// <summary>
/// Manages retention for StockTracker Updater and MSI install logs.
/// </summary>
internal sealed class UpdaterLogRetention
{
    /// <summary>
    /// The default number of each log type to retain.
    /// </summary>
    public const int DefaultLogsToKeep = 5;

    /// <summary>
    /// Deletes updater logs beyond the configured retention count.
    /// </summary>
    /// <param name="logsFolder">The StockTracker Updater logs folder.</param>
    /// <param name="logsToKeep">How many updater logs to keep.</param>
    /// <returns>The number of files deleted.</returns>
    public int CleanupUpdaterLogs(string logsFolder, int logsToKeep = DefaultLogsToKeep)
    {
        return this.CleanupLogs(logsFolder, "updater-*.log", logsToKeep);
    }

    /// <summary>
    /// Deletes old MSI install logs so the next install log fits within retention.
    /// </summary>
    /// <param name="logsFolder">The StockTracker Updater logs folder.</param>
    /// <param name="logsToKeepAfterNewLog">How many install logs should exist after the new one is added.</param>
    /// <returns>The number of files deleted.</returns>
    public int PrepareForNewInstallLog(string logsFolder, int logsToKeepAfterNewLog = DefaultLogsToKeep)
    {
        // One slot is left for the log about to be written; with 5, four existing logs stay, and 0
        // or 1 keeps none.
        int existingLogsToKeep = Math.Max(0, logsToKeepAfterNewLog - 1);
        return this.CleanupLogs(logsFolder, "install-*.log", existingLogsToKeep);
    }

    /// <summary>
    /// Deletes logs beyond the configured retention count.
    /// </summary>
    /// <param name="logsFolder">The logs folder to clean.</param>
    /// <param name="searchPattern">The log filename pattern to match.</param>
    /// <param name="logsToKeep">How many logs to keep.</param>
    /// <returns>The number of files deleted.</returns>
    public int CleanupLogs(string logsFolder, string searchPattern, int logsToKeep)
    {
        // Zero is allowed and deletes every matching file; only negative counts are rejected.
        if (logsToKeep < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(logsToKeep));
        }

        if (!Directory.Exists(logsFolder))
        {
            return 0;
        }

        // Newest first by write time, with the name as a tie-break so equal timestamps sort
        // predictably; everything after the first logsToKeep is deleted.
        var logs = Directory.EnumerateFiles(logsFolder, searchPattern)
            .Select(static path => new FileInfo(path))
            .OrderByDescending(static file => file.LastWriteTimeUtc)
            .ThenByDescending(static file => file.Name, StringComparer.OrdinalIgnoreCase)
            .Skip(logsToKeep)
            .ToList();

        int deleted = 0;
        foreach (FileInfo log in logs)
        {
            try
            {
                // Files that are locked or already gone are skipped and not counted in the
                // returned number.
                log.Delete();
                deleted++;
            }
            catch
            {
                // Retention cleanup must never block updater.
            }
        }

        return deleted;
    }
}
