/*
 * Gets quote snapshots for all positions' symbols in one call through the YahooQuotesApi library,
 * needing no credentials. Each non-null snapshot becomes a Quote with current price, previous
 * close and dividend date. Results are keyed by the snapshot's symbol name. Symbols are passed as
 * they stand, and the credentials argument is not read.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using NodaTime;
using NodaTime.Extensions;
using YahooQuotesApi;

namespace StockTracker;

public class YahooQuotesApiProvider : IQuoteProvider
{
    public YahooQuotesApiProvider()
    {
    }

    public string ProviderId => "yahoo-quotes";
    public string DisplayName => "Yahoo Quotes";
    public string ToolTip => "Get quotes from Yahoo Finance.  Includes Dividend dates when available.";
    public string Description => "Yahoo Quotes is the easiest stock provider to use because it does not require an API key. It is a good default for stocks, ETFs, and funds, and StockTracker can use dividend dates from Yahoo when they are available.\r\n\r\nPros: no account setup, no credentials to manage, and dividend dates may be included.\r\nCons: it uses an unofficial Yahoo Finance data path, so availability can change without notice, some symbols or funds may be missing data, and there is no service-level guarantee.";

    public ProviderCredentialSchema CredentialSchema => ProviderCredentialSchema.None(ProviderId);

    public async Task<Dictionary<string, Quote>> GetQuotes(ObservableCollection<Position> positions, ProviderCredentialSet credentials)
    {
        Dictionary<string, Quote> quotes = new();

        // A new client is built on every call.
        var yahooQuotes = new YahooQuotesBuilder().Build();

        List<string> symbols = new();
        foreach (var position in positions)
            symbols.Add(position.Symbol);

        var snapshots = await yahooQuotes.GetSnapshotAsync(symbols);
        foreach (var kvp in snapshots)
        {
            var snap = kvp.Value;
            if (snap is not null)
            {
                var quote = new Quote
                {
                    currentPrice = snap.RegularMarketPrice,
                    previousClose = snap.RegularMarketPreviousClose
                };

                // Money-market funds get a previous close equal to the current price, so any
                // change computed from the two comes out as zero.
                if (snap.QuoteType == "MONEYMARKET")
                {
                    quote.previousClose = quote.currentPrice;
                }

                var dividendInstant = snap.DividendDate;
                // The dividend instant becomes a UTC DateTime, then a NodaTime LocalDateTime, and
                // only its date part is kept.
                var dividendDate = dividendInstant.ToDateTimeUtc().ToLocalDateTime();
                quote.dividendDate = dividendDate.Date;
                // Dictionary.Add throws if two snapshots share a symbol name.
                quotes.Add(snap.Symbol.Name, quote);
                Trace.WriteLine($"{kvp.Key}\t\t DividendDate:{dividendDate} ");
            }
        }
        return quotes;
    }
}
