/*
 * Gets the latest trade price and previous daily close for a set of positions from Alpaca.
 * GetQuotes validates the supplied credentials against CredentialSchema, builds a data client for
 * the paper environment, requests snapshots for every position symbol in one call, and turns each
 * usable snapshot into a Quote. Symbols whose snapshot lacks a trade or a previous daily bar are
 * left out of the result.
 */
using System.Collections.ObjectModel;
using Alpaca.Markets;

namespace StockTracker;

/// <summary>
/// Retrieves market data from Alpaca Markets.
/// </summary>
public class AlpacaMarketsProvider : IQuoteProvider
{
    /// <summary>
    /// These keys name the schema fields and are also the keys read from the credential set, so
    /// validation and client creation look up the same entries.
    /// </summary>
    private const string ApiKeyField = "ApiKey";
    private const string ApiSecretField = "ApiSecret";

    /// <summary>Gets the stable provider identifier.</summary>
    public string ProviderId => "alpaca-markets";
    /// <summary>Gets the display name.</summary>
    public string DisplayName => "Alpaca Markets";
    /// <summary>Gets the provider tooltip.</summary>
    public string ToolTip => "Get quotes from Alpaca Markets. Dividend dates are not available from this provider.";
    /// <summary>Gets the provider description.</summary>
    public string Description => @"Alpaca Markets is an authenticated stock market data provider. Use it if you already have, or are comfortable creating, an Alpaca account and saving an API key and secret in StockTracker.

Pros: authenticated API access, good fit for U.S. stocks and ETFs, and less dependent on unofficial quote endpoints.
Cons: requires Alpaca credentials, available data can depend on your Alpaca account and data plan, and StockTracker cannot retrieve dividend dates from this provider.";

    /// <summary>Gets the required credential schema.</summary>
    public ProviderCredentialSchema CredentialSchema => new()
    {
        ProviderId = ProviderId,
        DocumentationUrl = "https://docs.alpaca.markets/",
        Fields =
        [
            new ProviderCredentialField
            {
                Key = ApiKeyField,
                Label = "API Key",
                IsRequired = true,
                IsSecret = true,
                HelpText = "Your Alpaca API key.",
            },
            new ProviderCredentialField
            {
                Key = ApiSecretField,
                Label = "API Secret",
                IsRequired = true,
                IsSecret = true,
                HelpText = "Your Alpaca API secret.",
            },
        ],
    };

    /// <summary>
    /// Fetches latest price and previous close details for the supplied positions.
    /// </summary>
    /// <param name="positions">The positions to query.</param>
    /// <param name="credentials">The Alpaca credentials to use.</param>
    /// <returns>A dictionary of quotes keyed by position symbol.</returns>
    public async Task<Dictionary<string, Quote>> GetQuotes(
        ObservableCollection<Position> positions,
        ProviderCredentialSet credentials)
    {
        IAlpacaDataClient client = CreateClient(credentials);
        IReadOnlyDictionary<string, ISnapshot> quoteData = await FetchSnapshots(client, positions);
        return BuildQuotes(quoteData);
    }

    private IAlpacaDataClient CreateClient(ProviderCredentialSet credentials)
    {
        // Validation runs first so missing values surface as one InvalidOperationException naming
        // every missing field, before any key object is built.
        ValidateCredentials(credentials);
        SecurityKey securityKey = new SecretKey(
            credentials.GetValue(ApiKeyField),
            credentials.GetValue(ApiSecretField));
        // Every GetQuotes call builds a new data client, and it is always taken from the paper
        // environment.
        return Environments.Paper.GetAlpacaDataClient(securityKey);
    }

    private void ValidateCredentials(ProviderCredentialSet credentials)
    {
        // Materialized once so the count check and the joined message use the same list of missing
        // keys.
        string[] missingFields = ProviderCredentialValidation
            .GetMissingRequiredFields(CredentialSchema, credentials)
            .ToArray();
        if (missingFields.Length > 0)
        {
            throw new InvalidOperationException(
                $"Alpaca Markets credentials are missing: {string.Join(", ", missingFields)}.");
        }
    }

    private static async Task<IReadOnlyDictionary<string, ISnapshot>> FetchSnapshots(
        IAlpacaDataClient client,
        ObservableCollection<Position> positions)
    {
        var symbols = new List<string>();
        foreach (var position in positions)
        {
            symbols.Add(position.Symbol);
        }
        // All symbols go into a single request, and the list keeps any repeated symbols as they
        // appear in the collection.
        var request = new LatestMarketDataListRequest(symbols);
        return await client.ListSnapshotsAsync(request);
    }

    private static Dictionary<string, Quote> BuildQuotes(
        IReadOnlyDictionary<string, ISnapshot> quoteData)
    {
        Dictionary<string, Quote> quotes = [];
        foreach (KeyValuePair<string, ISnapshot> quoteEntry in quoteData)
        {
            ISnapshot snapshot = quoteEntry.Value;
            // A snapshot without a latest trade or previous daily bar yields no quote, so the
            // returned dictionary can hold fewer symbols than were requested and callers must
            // handle absent keys.
            if (snapshot.Trade != null && snapshot.PreviousDailyBar != null)
            {
                // The key is the symbol as returned in the snapshot dictionary, and the quote
                // pairs the last trade price with the previous daily bar's close.
                quotes[quoteEntry.Key] = new Quote(
                    snapshot.Trade.Price,
                    snapshot.PreviousDailyBar.Close);
            }
        }
        return quotes;
    }
}
