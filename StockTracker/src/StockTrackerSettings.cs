using System.Text.Json;

namespace StockTracker;

/// <summary>
/// The app's settings, kept as JSON in settings.json in the app's data folder. The updater writes
/// SkippedAvailableVersion into the same file.
/// </summary>
public class StockTrackerSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Where WriteSettings() writes: the file these settings were read from, else the default file.
    /// </summary>
    private string _filePath = DefaultFilePath;

    private static string DefaultFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StockTracker", "settings.json");

    public string? SkippedAvailableVersion { get; set; }
    public string StockQuoteProviderName { get; set; } = string.Empty;
    public string CryptoQuoteProviderName { get; set; } = string.Empty;

    /// <summary>
    /// Start of the accrued-dividend count: the first use of the settings (UTC).
    /// </summary>
    public DateTime StartTime { get; set; } = DateTime.UtcNow;
    public string LastOpenedPositionsFile { get; set; } = string.Empty;
    public bool ShowStatusArea { get; set; } = true;
    public string? DividendChartTimePeriod { get; set; }
    public string? DividendChartType { get; set; }
    public double StatusAreaHeight { get; set; }

    /// <summary>
    /// Top and left both -1 mean the main window placement has never been saved.
    /// </summary>
    public double MainWinTop { get; set; } = -1;
    public double MainWinLeft { get; set; } = -1;
    public double MainWinWidth { get; set; } = -1;
    public double MainWinHeight { get; set; } = -1;
    public string MainWinState { get; set; } = "Normal";

    /// <summary>
    /// Returns null when the file does not exist; unreadable JSON throws.
    /// </summary>
    public static StockTrackerSettings? ReadSettings(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        StockTrackerSettings? settings = JsonSerializer.Deserialize<StockTrackerSettings>(File.ReadAllText(path), JsonOptions);
        if (settings != null)
        {
            settings._filePath = path;
        }

        return settings;
    }

    public void WriteSettings() => WriteSettings(_filePath);

    public void WriteSettings(string path)
    {
        string fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        File.WriteAllText(fullPath, JsonSerializer.Serialize(this, JsonOptions));
    }
}
