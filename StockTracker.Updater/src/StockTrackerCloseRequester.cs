using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace StockTracker.Updater;

/// <summary>
/// Asks running StockTracker instances to close before an install.
/// </summary>
internal sealed class StockTrackerCloseRequester
{
    /// <summary>
    /// The process name of StockTracker.exe; the updater's own name differs, so it never matches.
    /// </summary>
    private const string StockTrackerProcessName = "StockTracker";

    /// <summary>
    /// Asks each StockTracker process to close its main window, so the app can prompt for unsaved
    /// changes, and waits for all of them to exit.
    /// </summary>
    /// <param name="wait">How long to wait for the processes to exit.</param>
    /// <returns><see langword="true"/> when no StockTracker process is left running.</returns>
    public async Task<bool> RequestCloseAsync(TimeSpan wait)
    {
        Process[] processes = Process.GetProcessesByName(StockTrackerProcessName);
        try
        {
            foreach (Process process in processes)
            {
                // Returns false while a modal dialog such as the unsaved-changes prompt is open,
                // so asking again on a later pass does not stack prompts.
                process.CloseMainWindow();
            }

            using var timeout = new CancellationTokenSource(wait);
            await Task.WhenAll(processes.Select(process => process.WaitForExitAsync(timeout.Token)));
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        finally
        {
            foreach (Process process in processes)
            {
                process.Dispose();
            }
        }
    }
}
