/*
 * Fetches release metadata for the configured release environment and reads the version of the
 * running executable. Init downloads the metadata JSON through FileDownloader and deserializes it
 * into AvailableVersionInfo; download or parse failures are only traced, and the default
 * AvailableVersionInfo is kept. RunningVersion is static and needs no Init call.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared;

namespace StockTracker;

public class VersionManager
{
    private readonly StockTrackerReleaseEnvironment _releaseEnvironment;

    public VersionManager()
        : this(App.ReleaseEnvironment)
    {
    }

    /// <summary>
    /// Holds a default instance until Init completes, so readers see defaults rather than null
    /// before the fetch.
    /// </summary>
    public AvailableVersionInfo AvailableVersionInfo { get; set; } = new AvailableVersionInfo();

    public VersionManager(StockTrackerReleaseEnvironment releaseEnvironment)
    {
        _releaseEnvironment = releaseEnvironment;
    }

    public async Task Init()
    {
        AvailableVersionInfo = await FetchAvailableVersionInfo();
    }

    public static string RunningVersion
    {
        get
        {
            return FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion ?? "0.0.0.0";
        }
    }

    public async Task<AvailableVersionInfo> FetchAvailableVersionInfo()
    {
        AvailableVersionInfo versionInfo = new();
        string json = await FetchAvailableVersionInfoJson();
        // DownloadStringAsync returns an empty string rather than null on failure, and parsing
        // that empty string throws and is caught, so defaults are kept.
        if (json != null)
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                // A JSON "null" document deserializes to null and keeps the defaults.
                versionInfo = JsonSerializer.Deserialize<AvailableVersionInfo>(json, options) ?? versionInfo;
            }
            catch (Exception e)
            {
                Trace.WriteLine("Failed parsing AvailableVersionInfo");
                Trace.WriteLine(json);
                Trace.WriteLine(e);
            }
        }

        return versionInfo;
    }

    private async Task<string> FetchAvailableVersionInfoJson()
    {
        string json = null;
        try
        {
            // DownloadStringAsync catches its own errors, so the success trace below is written
            // even when it returned an empty string.
            FileDownloader fd = new FileDownloader();
            json = await fd.DownloadStringAsync(_releaseEnvironment.MetadataUrl);
            Trace.WriteLine("Successfully downloaded available version info from " + _releaseEnvironment.DisplayName);
            Trace.WriteLine(json);
        }
        catch (Exception e)
        {
            Trace.WriteLine("Failed fetching available version info");
            Trace.WriteLine(e);
        }

        return json;
    }
}
