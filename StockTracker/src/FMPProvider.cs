/*
 * Fetches current prices and previous closes for a set of positions from the Financial Modeling
 * Prep quote service and returns them keyed by symbol. GetQuotes first checks the credential set
 * against the schema. It then joins the escaped symbols into one comma-separated list, so a single
 * request covers every position. FetchJson sends that request with the API key and returns the raw
 * body, and ParseQuotes turns the JSON array into Quote values. Errors from fetching or parsing
 * are traced and rethrown to the caller.
 */
using System.Text;
using System.Text.Json;
using System.Diagnostics;

namespace StockTracker;

// For doc see https://site.financialmodelingprep.com/developer/docs
internal class FMPProvider : IQuoteProvider
{
    private const string ApiKeyField = "ApiKey";

    public string ProviderId => "financial-modeling-prep";
    public string DisplayName => "FMP - Financial Modeling Prep";
    public string ToolTip => "Get quotes from Financial Modeling Prep.  Dividend dates are not available from this provider.";
    public string Description =>
        "Financial Modeling Prep provides stock quote data through an API key. " +
        "Use it when you have an FMP account and want StockTracker to pull prices from that service.\r\n\r\n" +
        "Pros: official API access and broad financial-market data coverage outside StockTracker's basic quote needs.\r\n" +
        "Cons: requires credentials, useful quote access may require a paid FMP plan, " +
        "and StockTracker cannot retrieve dividend dates from this provider.";


    /// <summary>
    /// A new schema is built on each access. ValidateCredentials reads it to find which required
    /// fields, here only the API key, are absent from the supplied set.
    /// </summary>
    public ProviderCredentialSchema CredentialSchema =>
        new()
        {
            ProviderId = ProviderId,
            DocumentationUrl = "https://site.financialmodelingprep.com/developer/docs/dashboard",
            Fields =
            [
                new ProviderCredentialField
                {
                    Key = ApiKeyField,
                    Label = "API Key",
                    IsRequired = true,
                    IsSecret = true,
                    HelpText = "Your Financial Modeling Prep API key."
                }
            ]
        };

    public FMPProvider() { }

    public async Task<Dictionary<string, Quote>> GetQuotes(
        System.Collections.ObjectModel.ObservableCollection<Position> positions,
        ProviderCredentialSet credentials)
    {
        // This runs before any request is built, so a missing key fails with
        // InvalidOperationException and no network call is made.
        ValidateCredentials(credentials);

        StringBuilder sb = new StringBuilder();
        foreach (var position in positions)
        {
            // The first symbol is written bare and each later one gets a leading comma, so symbols
            // ABC and XYZ yield "ABC,XYZ". A repeated symbol is appended again.
            if (sb.Length == 0)
            {
                sb.Append(Uri.EscapeDataString(position.Symbol));
            }
            else
            {
                sb.Append($",{Uri.EscapeDataString(position.Symbol)}");
            }
        }
        string json = await FetchJson(sb.ToString(), credentials.GetValue(ApiKeyField));

        return ParseQuotes(json);
    }

    private void ValidateCredentials(ProviderCredentialSet credentials)
    {
        string[] missingFields = ProviderCredentialValidation.GetMissingRequiredFields(CredentialSchema, credentials).ToArray();
        // Any missing field aborts the whole quote request, and every missing name is joined into
        // the one message.
        if (missingFields.Length > 0)
        {
            throw new InvalidOperationException(
                "Financial Modeling Prep credentials are missing: " +
                string.Join(", ", missingFields) + ".");
        }
    }

    private Dictionary<string, Quote> ParseQuotes(string json)
    {
        var quotes = new Dictionary<string, Quote>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Expects a JSON array. Any non-array root, or an item lacking symbol, previousClose
            // or price, throws, and the failure is passed on to the caller.
            foreach (var item in root.EnumerateArray())
            {
                string? ticker = item.GetProperty("symbol").GetString();
                decimal previousClose = item.GetProperty("previousClose").GetDecimal();
                decimal price = item.GetProperty("price").GetDecimal();

                // A null or empty symbol is skipped rather than stored. If a symbol appears twice
                // in the array, the later item's values win because the indexer overwrites.
                if (!string.IsNullOrEmpty(ticker))
                {
                    quotes[ticker] = new Quote(price, previousClose);
                }
            }
        }
        catch (Exception e)
        {
            Trace.WriteLine("Exception in ParseQuotes: " + e.Message);
            // A bare throw rethrows the same exception with its stack trace intact, so the caller
            // sees the original parse failure.
            throw;
        }

        return quotes;
    }

    static async Task<string> FetchJson(string symbols, string apiKey)
    {
        Uri baseUrl = new("https://financialmodelingprep.com");
        // Each symbol is escaped in GetQuotes. The key is placed in the query text without escaping,
        // so characters such as '&' or '#' in it would change the request.
        Uri relativeUrl = new($"/stable/quote?symbol={symbols}&apikey={apiKey}", UriKind.Relative);
        // Combining the absolute base with a relative path that starts with '/' yields the host
        // followed by /stable/quote and the query.
        Uri fullUrl = new(baseUrl, relativeUrl);

        // A new client is created and disposed on each fetch, so no connection state is shared
        // between calls.
        using var client = new HttpClient();
        try
        {
            HttpResponseMessage response = await client.GetAsync(fullUrl);
            // A non-2xx status becomes an HttpRequestException, which the catch below traces and
            // rethrows, so an error body never reaches ParseQuotes.
            response.EnsureSuccessStatusCode();

            string jsonResponse = await response.Content.ReadAsStringAsync();
            Trace.WriteLine("Exiting FMP fetch");
            return jsonResponse;
        }
        catch (Exception e)
        {
            Trace.WriteLine("Exception in FMP fetch: " + e.Message);
            throw;
        }
    }
}
