// Stand-in for the Alpaca.Markets package (not served by NuGet here), holding only the members
// that StockTracker's AlpacaMarketsProvider calls. It asks Alpaca's market data snapshot endpoint
// for the symbols, with the key and secret as the service's headers, and parses its JSON answer.
// The environment variable ALPACA_DATA_BASE_URL replaces the base address, for example with a
// local test server.
using System.Text.Json;

namespace Alpaca.Markets;

/// <summary>
/// Builds a data client from an environment's base address and a key pair, and turns one snapshot
/// request into a single GET request in which the key adds its two headers. A status that is not a
/// success throws. Each object entry of the JSON answer becomes a snapshot keyed by symbol without
/// regard to case. Trade or PreviousDailyBar is left null where its price field is missing or not a
/// number.
/// </summary>
public abstract class SecurityKey
{
    internal abstract void Apply(HttpRequestMessage request);
}

public sealed class SecretKey : SecurityKey
{
    private readonly string _keyId;
    private readonly string _value;

    public SecretKey(string keyId, string value)
    {
        _keyId = keyId;
        _value = value;
    }

    internal override void Apply(HttpRequestMessage request)
    {
        request.Headers.Add("APCA-API-KEY-ID", _keyId);
        request.Headers.Add("APCA-API-SECRET-KEY", _value);
    }
}

public interface IEnvironment
{
    Uri AlpacaDataApi { get; }
}

public static class Environments
{
    public static IEnvironment Paper { get; } = new AlpacaEnvironment();

    private sealed class AlpacaEnvironment : IEnvironment
    {
        public Uri AlpacaDataApi => new(Environment.GetEnvironmentVariable("ALPACA_DATA_BASE_URL") ?? "https://data.alpaca.markets/");
    }
}

public static class EnvironmentExtensions
{
    public static IAlpacaDataClient GetAlpacaDataClient(this IEnvironment environment, SecurityKey securityKey) =>
        new AlpacaDataClient(environment.AlpacaDataApi, securityKey);
}

public sealed class LatestMarketDataListRequest
{
    public LatestMarketDataListRequest(IEnumerable<string> symbols)
    {
        Symbols = symbols.ToList();
    }

    public IReadOnlyList<string> Symbols { get; }
}

public interface IAlpacaDataClient : IDisposable
{
    Task<IReadOnlyDictionary<string, ISnapshot>> ListSnapshotsAsync(LatestMarketDataListRequest request, CancellationToken cancellationToken = default);
}

public interface ISnapshot
{
    ITrade? Trade { get; }
    IBar? PreviousDailyBar { get; }
}

public interface ITrade
{
    decimal Price { get; }
}

public interface IBar
{
    decimal Close { get; }
}

internal sealed class AlpacaDataClient : IAlpacaDataClient
{
    private readonly HttpClient _httpClient = new();
    private readonly Uri _baseAddress;
    private readonly SecurityKey _securityKey;

    public AlpacaDataClient(Uri baseAddress, SecurityKey securityKey)
    {
        _baseAddress = baseAddress;
        _securityKey = securityKey;
    }

    public async Task<IReadOnlyDictionary<string, ISnapshot>> ListSnapshotsAsync(LatestMarketDataListRequest request, CancellationToken cancellationToken = default)
    {
        var url = new Uri(_baseAddress, "v2/stocks/snapshots?symbols=" + Uri.EscapeDataString(string.Join(",", request.Symbols)));
        using var message = new HttpRequestMessage(HttpMethod.Get, url);
        _securityKey.Apply(message);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));

        var snapshots = new Dictionary<string, ISnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in document.RootElement.EnumerateObject())
        {
            if (entry.Value.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            snapshots[entry.Name] = new Snapshot(
                ReadPrice(entry.Value, "latestTrade", "p") is decimal price ? new Trade(price) : null,
                ReadPrice(entry.Value, "prevDailyBar", "c") is decimal close ? new Bar(close) : null);
        }

        return snapshots;
    }

    public void Dispose() => _httpClient.Dispose();

    private static decimal? ReadPrice(JsonElement snapshot, string objectName, string fieldName)
    {
        return snapshot.TryGetProperty(objectName, out var item) &&
            item.ValueKind == JsonValueKind.Object &&
            item.TryGetProperty(fieldName, out var value) &&
            value.ValueKind == JsonValueKind.Number
            ? value.GetDecimal()
            : null;
    }

    private sealed record Snapshot(ITrade? Trade, IBar? PreviousDailyBar) : ISnapshot;

    private sealed record Trade(decimal Price) : ITrade;

    private sealed record Bar(decimal Close) : IBar;
}
