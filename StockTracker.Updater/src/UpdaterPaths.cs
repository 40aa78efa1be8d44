using System.IO;

namespace StockTracker.Updater;

/// <summary>
/// Resolves local paths used by StockTracker Updater.
/// </summary>
internal static class UpdaterPaths
{
    /// <summary>
    /// Gets the StockTracker local application data folder.
    /// </summary>
    public static string AppDataFolder
    {
        // Each read creates the folder if missing, so callers can write into the returned path
        // straight away.
        get
        {
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "StockTracker");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// Gets the folder where downloaded installers are cached.
    /// </summary>
    public static string DownloadsFolder
    {
        get
        {
            string path = Path.Combine(AppDataFolder, "Updater", "Downloads");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// Gets the folder where MSI logs are stored.
    /// </summary>
    public static string LogsFolder
    {
        get
        {
            string path = Path.Combine(AppDataFolder, "Updater", "Logs");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// Gets the StockTracker settings JSON path.
    /// </summary>
    public static string SettingsFilePath => Path.Combine(AppDataFolder, "settings.json");

    /// <summary>
    /// Gets the final installer path for a version.
    /// </summary>
    public static string GetInstallerPath(Version version)
    {
        // One file name per version means a cached installer is found again on later runs for the
        // same version.
        return Path.Combine(DownloadsFolder, $"StockTracker-{version}.msi");
    }

    /// <summary>
    /// Gets a temporary installer download path for a version.
    /// </summary>
    public static string GetTempInstallerPath(Version version)
    {
        // The ".download" suffix keeps partial files apart from validated installers in the same
        // folder.
        return Path.Combine(DownloadsFolder, $"StockTracker-{version}.msi.download");
    }

    /// <summary>
    /// Gets the MSI verbose log path for a version.
    /// </summary>
    public static string GetInstallLogPath(Version version)
    {
        // The second-resolution timestamp keeps repeated installs of one version from sharing a
        // log, and matches the install-*.log retention pattern.
        return Path.Combine(LogsFolder, $"install-{version}-{DateTime.Now:yyyyMMdd-HHmmss}.log");
    }
}
