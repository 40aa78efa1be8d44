using System.Diagnostics;

namespace StockTracker.Updater;

/// <summary>
/// Starts Windows Installer on a validated installer.
/// </summary>
internal sealed class InstallerLauncher
{
    /// <summary>
    /// Runs <c>msiexec /i</c> on the installer with a verbose log.
    /// </summary>
    /// <param name="installerPath">The validated installer.</param>
    /// <param name="version">The version being installed, used in the log name.</param>
    /// <returns>The path of the MSI log.</returns>
    public string Launch(string installerPath, Version version)
    {
        new UpdaterLogRetention().PrepareForNewInstallLog(UpdaterPaths.LogsFolder);
        string logPath = UpdaterPaths.GetInstallLogPath(version);
        var startInfo = new ProcessStartInfo("msiexec.exe")
        {
            Arguments = $"/i \"{installerPath}\" /l*v \"{logPath}\"",
            UseShellExecute = true
        };

        // The updater does not wait: msiexec runs on after the updater exits.
        Process.Start(startInfo)?.Dispose();
        return logPath;
    }
}
