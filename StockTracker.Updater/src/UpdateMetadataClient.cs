using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Shared;

namespace StockTracker.Updater;

/// <summary>
/// Retrieves StockTracker update metadata from the configured update service.
/// </summary>
internal sealed class UpdateMetadataClient
{
    private readonly StockTrackerReleaseEnvironment releaseEnvironment;
    private readonly HttpClient httpClient;

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateMetadataClient"/> class.
    /// </summary>
    public UpdateMetadataClient(StockTrackerReleaseEnvironment? releaseEnvironment = null, HttpClient? httpClient = null)
    {
        this.releaseEnvironment = releaseEnvironment ?? StockTrackerReleaseEnvironment.Production;
        this.httpClient = httpClient ?? new HttpClient();
        // Applied to caller-supplied clients too, overriding their own timeout; setting it after a
        // client has sent a request throws.
        this.httpClient.Timeout = TimeSpan.FromSeconds(15);

        // Keeps a caller's existing User-Agent and adds one otherwise, since some hosts reject
        // requests without it.
        if (!this.httpClient.DefaultRequestHeaders.UserAgent.Any())
        {
            this.httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("StockTrackerUpdater");
        }
    }

    /// <summary>
    /// Retrieves the update metadata JSON from StockTracker's main update host.
    /// </summary>
    /// <returns>The available update metadata.</returns>
    public async Task<AvailableVersionInfo> FetchAsync(CancellationToken cancellationToken)
    {
        string json = await this.httpClient.GetStringAsync(this.releaseEnvironment.MetadataUrl, cancellationToken);
        // Case-insensitive matching lets the JSON use camelCase names for the PascalCase
        // properties.
        AvailableVersionInfo? metadata = JsonSerializer.Deserialize<AvailableVersionInfo>(
            json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        // A JSON literal null deserializes to null and is turned into an exception here.
        return metadata ?? throw new InvalidOperationException("The update metadata could not be read.");
    }
}
