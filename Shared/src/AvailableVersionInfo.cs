/*
 * Plain property holders for the metadata of an available release, serialized with
 * System.Text.Json: a version string, a download address, an optional SHA-256 value and byte size,
 * plus an optional nested Android entry that is dropped from the written JSON when null.
 */
using System.Text.Json.Serialization;

namespace Shared;

public class AvailableAndroidVersionInfo
{
    /// <summary>
    /// Property initializers run before this body, so the same empty strings are assigned twice.
    /// </summary>
    public AvailableAndroidVersionInfo()
    {
        Version = "";
        DownloadUrl = "";
        Sha256 = "";
    }

    public string Version { get; set; } = "";
    public int? VersionCode { get; set; }
    public string DownloadUrl { get; set; } = "";
    public string? Sha256 { get; set; } = "";
    public long? FileSizeBytes { get; set; }
}

public class AvailableVersionInfo
{
    public AvailableVersionInfo()
    {
        Version = "0.0.0.0";
        DownloadUrl = "";
        Sha256 = "";
    }

    //
    // JSON of the available version metadata
    //
    public string Version { get; set; }
    public string DownloadUrl { get; set; }
    public string? Sha256 { get; set; }
    public long? FileSizeBytes { get; set; }

    /// <summary>
    /// Android data is left out of serialized output when absent.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AvailableAndroidVersionInfo? Android { get; set; }
}
