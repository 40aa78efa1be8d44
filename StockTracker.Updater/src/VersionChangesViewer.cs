using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Shared;

namespace StockTracker.Updater;

/// <summary>
/// Opens hosted StockTracker version changes in the default text viewer.
/// </summary>
internal static class VersionChangesViewer
{
    private static StockTrackerReleaseEnvironment releaseEnvironment = StockTrackerReleaseEnvironment.Production;

    /// <summary>
    /// Sets the release environment used by version changes links.
    /// </summary>
    /// <param name="environment">The configured release environment.</param>
    public static void SetReleaseEnvironment(StockTrackerReleaseEnvironment environment)
    {
        releaseEnvironment = environment;
    }

    /// <summary>
    /// Downloads the hosted changes log and opens it in the system text viewer.
    /// </summary>
    /// <returns>A task that opens the changes log.</returns>
    public static async Task OpenAsync()
    {
        try
        {
            // A fixed temp path means each open replaces the previous copy of the changes log.
            string localPath = Path.Combine(Path.GetTempPath(), "StockTracker", "changes.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("StockTrackerUpdater");
            string changes = await httpClient.GetStringAsync(releaseEnvironment.ChangesUrl);
            await File.WriteAllTextAsync(localPath, changes);

            // UseShellExecute opens the file with whatever program is associated with .txt.
            Process.Start(new ProcessStartInfo(localPath) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            // Any failure, including HTTP errors or no associated viewer, is logged and shown
            // rather than thrown from the click handler.
            UpdaterLog.Write(exception, "Failed opening version changes");
            UpdaterMessageWindow.ShowError("Version changes could not be opened.", exception.Message);
        }
    }
}
