using System.Windows;
using Shared;

namespace StockTracker.Updater;

/// <summary>
/// Starts StockTracker Updater: the update flow is a chain of dialogs with no main window, so the
/// application shuts down explicitly once it ends.
/// </summary>
public partial class App : Application
{
    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        try
        {
            StockTrackerReleaseEnvironment environment = StockTrackerReleaseEnvironment.Select(e.Args, UpdaterLog.Write);
            UpdaterWindowTitle.SetReleaseEnvironment(environment);
            new UpdaterLogRetention().CleanupUpdaterLogs(UpdaterPaths.LogsFolder);
            UpdaterLog.Write($"StockTracker Updater started for {environment.DisplayName}.");
            await new UpdateCoordinator(environment).RunAsync();
        }
        catch (Exception exception)
        {
            UpdaterLog.Write(exception, "Update check failed");
            UpdaterMessageWindow.ShowError("StockTracker update check failed.", exception.Message);
        }
        finally
        {
            this.Shutdown();
        }
    }
}
