// Stand-in for the YahooQuotesApi package (not served by NuGet here), holding only the members
// that StockTracker's YahooQuotesApiProvider calls. It asks Yahoo Finance's public quote endpoint
// for the symbols and parses its JSON answer. The environment variable YAHOO_QUOTES_BASE_URL
// replaces the base address, for example with a local test server.
using System.Text.Json;
using NodaTime;

namespace YahooQuotesApi;

public sealed class YahooQuotesBuilder
{
    public YahooQuotes Build() => new(new HttpClient());
}

public sealed class YahooQuotes
{
    private const string DefaultBaseUrl = "https://query1.finance.yahoo.com/";
    private readonly HttpClient _httpClient;

    internal YahooQuotes(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Returns one entry per requested symbol; a symbol the service does not know maps to null.
    /// </summary>
    public async Task<Dictionary<string, Snapshot?>> GetSnapshotAsync(IEnumerable<string> symbols, CancellationToken ct = default)
    {
        var requested = symbols.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var result = requested.ToDictionary(symbol => symbol, _ => (Snapshot?)null, StringComparer.OrdinalIgnoreCase);
        if (requested.Count == 0)
        {
            return result;
        }

        var baseUrl = Environment.GetEnvironmentVariable("YAHOO_QUOTES_BASE_URL") ?? DefaultBaseUrl;
        var url = new Uri(new Uri(baseUrl), "v7/finance/quote?symbols=" + Uri.EscapeDataString(string.Join(",", requested)));
        using var response = await _httpClient.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));

        foreach (var item in document.RootElement.GetProperty("quoteResponse").GetProperty("result").EnumerateArray())
        {
            var snapshot = new Snapshot
            {
                Symbol = new Symbol(item.GetProperty("symbol").GetString() ?? string.Empty),
                RegularMarketPrice = GetDecimal(item, "regularMarketPrice"),
                RegularMarketPreviousClose = GetDecimal(item, "regularMarketPreviousClose"),
                QuoteType = item.TryGetProperty("quoteType", out var type) ? type.GetString() ?? string.Empty : string.Empty,
                DividendDate = item.TryGetProperty("dividendDate", out var date) && date.ValueKind == JsonValueKind.Number
                    ? Instant.FromUnixTimeSeconds(date.GetInt64())
                    : default
            };
            result[snapshot.Symbol.Name] = snapshot;
        }

        return result;
    }

    private static decimal GetDecimal(JsonElement item, string name)
    {
        return item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDecimal() : 0m;
    }
}

public sealed class Snapshot
{
    public Symbol Symbol { get; init; } = new(string.Empty);
    public decimal RegularMarketPrice { get; init; }
    public decimal RegularMarketPreviousClose { get; init; }
    public string QuoteType { get; init; } = string.Empty;

    /// <summary>
    /// The next or last dividend date; the default instant (1970-01-01) when none is known.
    /// </summary>
    public Instant DividendDate { get; init; }
}

public sealed class Symbol
{
    public Symbol(string name)
    {
        Name = name;
    }

    public string Name { get; }
}
