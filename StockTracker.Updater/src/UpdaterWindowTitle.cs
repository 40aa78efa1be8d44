using System.Windows;
using Shared;

namespace StockTracker.Updater;

/// <summary>
/// Applies StockTracker Updater release environment labels to window titles.
/// </summary>
internal static class UpdaterWindowTitle
{
    /// <summary>
    /// Shared static state; every window applying a title after a change picks up the new
    /// environment, while already open windows keep their old title.
    /// </summary>
    private static StockTrackerReleaseEnvironment releaseEnvironment = StockTrackerReleaseEnvironment.Production;

    /// <summary>
    /// Sets the release environment used by updater window titles.
    /// </summary>
    /// <param name="environment">The configured release environment.</param>
    public static void SetReleaseEnvironment(StockTrackerReleaseEnvironment environment)
    {
        releaseEnvironment = environment;
    }

    /// <summary>
    /// Applies the configured release environment to a window title.
    /// </summary>
    /// <param name="window">The window to update.</param>
    public static void Apply(Window window)
    {
        // Appends to the current title, so calling it twice on one window adds the label twice.
        window.Title = Build(window.Title, releaseEnvironment);
    }

    /// <summary>
    /// Builds a window title and appends the configured environment label for non-production updater releases.
    /// </summary>
    internal static string Build(string baseTitle, StockTrackerReleaseEnvironment environment)
    {
        // For example "StockTracker Update" in a non-production environment becomes "StockTracker
        // Update (" plus DisplayName plus ")".
        return environment.Kind == StockTrackerReleaseEnvironmentKind.Production
            ? baseTitle
            : baseTitle + " (" + environment.DisplayName + ")";
    }
}
