using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace StockTracker.Core.Crypto;

/// <summary>
/// Gets crypto prices from Coinbase's public product statistics, which need no account. A symbol
/// such as BTC is quoted in U.S. dollars as BTC-USD; a symbol that already names a pair is used as
/// it is. The HttpClient's BaseAddress, where set, replaces the service address.
/// </summary>
public class CoinbaseQuoteProvider : IQuoteProvider
{
    private const string DefaultBaseUrl = "https://api.exchange.coinbase.com/";
    private readonly HttpClient httpClient;

    public CoinbaseQuoteProvider()
        : this(new HttpClient())
    {
    }

    public CoinbaseQuoteProvider(HttpClient httpClient)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    public string ProviderId => "coinbase";
    public string DisplayName => "Coinbase";
    public string ToolTip => "Get crypto prices from Coinbase. No account is needed.";
    public string Description => @"Coinbase publishes prices for the coins it trades without an account. Symbols such as BTC or ETH are quoted in U.S. dollars.

Pros: no credentials to manage, prices straight from a large exchange.
Cons: only coins traded on Coinbase are available, and as crypto trades around the clock, the previous close is the price 24 hours ago.";

    public ProviderCredentialSchema CredentialSchema => ProviderCredentialSchema.None(ProviderId);

    /// <summary>
    /// Returns quotes keyed by position symbol. A symbol Coinbase does not know is left out; any
    /// other failed answer throws.
    /// </summary>
    public async Task<Dictionary<string, Quote>> GetQuotes(ObservableCollection<Position> positions, ProviderCredentialSet credentials)
    {
        var baseAddress = httpClient.BaseAddress ?? new Uri(DefaultBaseUrl);
        var quotes = new Dictionary<string, Quote>();

        foreach (var symbol in positions.Select(position => position.Symbol).Distinct())
        {
            var productId = symbol.Contains('-') ? symbol : symbol + "-USD";
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                new Uri(baseAddress, "products/" + Uri.EscapeDataString(productId.ToUpperInvariant()) + "/stats"));
            // The exchange refuses requests without a user agent.
            request.Headers.UserAgent.ParseAdd("StockTracker");

            using var response = await httpClient.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                continue;
            }

            response.EnsureSuccessStatusCode();
            using var stats = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // Prices come as strings; "open" is the price 24 hours ago.
            quotes[symbol] = new Quote(
                decimal.Parse(stats.RootElement.GetProperty("last").GetString()!, CultureInfo.InvariantCulture),
                decimal.Parse(stats.RootElement.GetProperty("open").GetString()!, CultureInfo.InvariantCulture));
        }

        return quotes;
    }
}
