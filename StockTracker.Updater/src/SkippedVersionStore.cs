using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StockTracker.Updater;

/// <summary>
/// Records a skipped version in StockTracker's own settings file, which the app rereads when the
/// updater exits.
/// </summary>
internal sealed class SkippedVersionStore
{
    private readonly string settingsFilePath;

    /// <summary>
    /// Initializes a new instance of the <see cref="SkippedVersionStore"/> class that writes to
    /// <see cref="UpdaterPaths.SettingsFilePath"/>.
    /// </summary>
    public SkippedVersionStore()
        : this(UpdaterPaths.SettingsFilePath)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SkippedVersionStore"/> class that writes to the
    /// given settings file.
    /// </summary>
    internal SkippedVersionStore(string settingsFilePath)
    {
        this.settingsFilePath = settingsFilePath;
    }

    /// <summary>
    /// Sets <c>SkippedAvailableVersion</c> in the settings file, keeping every other setting.
    /// </summary>
    public void SkipVersion(Version version)
    {
        string path = this.settingsFilePath;
        // An unreadable settings file throws rather than being replaced, so no setting is lost.
        JsonObject settings = File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? new JsonObject()
            : new JsonObject();
        settings["SkippedAvailableVersion"] = version.ToString();
        File.WriteAllText(path, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
