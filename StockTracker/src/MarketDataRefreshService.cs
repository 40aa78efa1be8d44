/*
 * Refreshes market data for a collection of positions by splitting them between a stock provider
 * and a crypto provider, fetching both at once, and writing the returned prices back onto the
 * positions. FetchQuotesAsync turns any provider error into a MarketDataProviderFailure instead of
 * throwing. That lets RefreshAsync await both fetches together and still apply whatever quotes
 * succeeded. The merged quotes are matched to positions by symbol. Failures, symbols returned by
 * both providers and positions left without a quote are reported in a MarketDataRefreshResult.
 */
using NodaTime;
using System.Collections.ObjectModel;

namespace StockTracker;

internal sealed class MarketDataRefreshResult
{
    /// <summary>
    /// Each list must be non-null. An empty list means nothing of that kind happened during the
    /// refresh.
    /// </summary>
    public MarketDataRefreshResult(
        IReadOnlyList<MarketDataProviderFailure> providerFailures,
        IReadOnlyList<string> duplicateSymbols,
        IReadOnlyList<string> missingSymbols)
    {
        ProviderFailures = providerFailures ?? throw new ArgumentNullException(nameof(providerFailures));
        DuplicateSymbols = duplicateSymbols ?? throw new ArgumentNullException(nameof(duplicateSymbols));
        MissingSymbols = missingSymbols ?? throw new ArgumentNullException(nameof(missingSymbols));
    }

    public IReadOnlyList<MarketDataProviderFailure> ProviderFailures { get; }

    public IReadOnlyList<string> DuplicateSymbols { get; }

    public IReadOnlyList<string> MissingSymbols { get; }
}

internal sealed class MarketDataProviderFailure
{
    public MarketDataProviderFailure(string title, string message, string errorMessage, Exception exception)
    {
        Title = title;
        Message = message;
        ErrorMessage = errorMessage;
        Exception = exception;
    }

    public string Title { get; }

    public string Message { get; }

    public string ErrorMessage { get; }

    public Exception Exception { get; }
}

internal sealed class MarketDataRefreshService : IMarketDataRefreshService
{
    /// <summary>
    /// Dividend dates on or before this value are treated as absent, so ApplyQuote leaves the
    /// position's dividend fields unchanged.
    /// </summary>
    private static readonly LocalDate MinimumQuoteDividendDate = new LocalDate(1970, 1, 1);

    public async Task<MarketDataRefreshResult> RefreshAsync(
        ObservableCollection<Position> positions,
        IQuoteProvider stockQuoteProvider,
        IQuoteProvider cryptoQuoteProvider,
        IProviderCredentialStore credentialStore,
        Action<string>? logMessage = null)
    {

        // Separate positions accordingly
        var positionsStock = new ObservableCollection<Position>();
        var positionsCrypto = new ObservableCollection<Position>();
        foreach (var position in positions)
        {
            // Only Crypto positions go to the crypto provider. Every other QuoteType, not just
            // Stock, is sent to the stock provider.
            if (position.QuoteType == QuoteProviderType.Crypto)
            {
                positionsCrypto.Add(position);
            }
            else
            {
                positionsStock.Add(position);
            }
        }

        var stockTask = FetchQuotesAsync(positionsStock, stockQuoteProvider, credentialStore,
            "Stock", "Stock Quotes", "Stock quotes could not be updated.", logMessage);
        var cryptoTask = FetchQuotesAsync(positionsCrypto, cryptoQuoteProvider, credentialStore,
            "Crypto", "Crypto Quotes", "Crypto quotes could not be updated.", logMessage);
        // Both fetches were started above and run concurrently. WhenAll returns results in
        // argument order, so index 0 is stock and index 1 is crypto. Because FetchQuotesAsync
        // catches provider exceptions, one failing provider does not stop the other's quotes from
        // being applied.
        QuoteFetchResult[] results = await Task.WhenAll(stockTask, cryptoTask);

        var providerFailures = results
            .Where(result => result.Failure != null)
            .Select(result => result.Failure!)
            .ToList();

        var quotesBySymbol = new Dictionary<string, Quote>();
        var duplicateSymbols = new List<string>();
        foreach (var result in results)
        {
            foreach (var quote in result.Quotes)
            {
                // The first quote for a symbol wins. Stock results are merged before crypto ones,
                // so a symbol returned by both keeps the stock quote and is added to
                // duplicateSymbols.
                if (!quotesBySymbol.ContainsKey(quote.Key))
                {
                    quotesBySymbol[quote.Key] = quote.Value;
                    continue;
                }

                duplicateSymbols.Add(quote.Key);
            }
        }

        var missingSymbols = new List<string>();
        // This iterates the original collection. A position whose provider failed, or whose symbol
        // the provider left out, is listed as missing. Two positions with the same symbol both
        // receive the same quote.
        foreach (var position in positions)
        {
            if (quotesBySymbol.TryGetValue(position.Symbol, out var quote))
            {
                ApplyQuote(position, quote);
                continue;
            }

            missingSymbols.Add(position.Symbol);
        }

        return new MarketDataRefreshResult(providerFailures, duplicateSymbols, missingSymbols); //<------------ return
    }

    private static async Task<QuoteFetchResult> FetchQuotesAsync(
        ObservableCollection<Position> positions,
        IQuoteProvider quoteProvider,
        IProviderCredentialStore credentialStore,
        string quoteTypeName,
        string failureTitle,
        string failureMessage,
        Action<string>? logMessage)
    {
        var quotes = new Dictionary<string, Quote>();
        // An empty group skips the provider entirely: no log message, no credential lookup and no
        // failure.
        if (positions.Count == 0)
        {
            return new QuoteFetchResult(quotes); //<--------------------- return empty
        }

        logMessage?.Invoke($"Updating {quoteTypeName} positions using {quoteProvider.DisplayName}...");
        try
        {
            var credentials = await credentialStore.GetAsync(quoteProvider.ProviderId);
            quotes = await quoteProvider.GetQuotes(positions, credentials);
            return new QuoteFetchResult(quotes, failure: null);
        }
        catch (Exception ex)
        {
            // quotes is still the empty dictionary here because the assignment above only
            // completes on success, so a failed provider contributes no quotes. The message and
            // the exception itself are both kept for reporting.
            var failure = new MarketDataProviderFailure(failureTitle, failureMessage, ex.Message, ex);
            return new QuoteFetchResult(quotes, failure);
        }
    }

    private static void ApplyQuote(Position position, Quote quote)
    {
        position.CurrentPrice = quote.currentPrice;
        position.PreviousClose = quote.previousClose;

        // Prices update for every position type, but dividend fields change only for Stock
        // positions.
        if (position.QuoteType != QuoteProviderType.Stock)
        {
            return;
        }

        LocalDate quoteDividendDate = quote.dividendDate;
        if (quoteDividendDate <= MinimumQuoteDividendDate)
        {
            return;
        }

        // Quarter month is derived only for quarterly schedules; other schedules keep just the
        // day. The month is set first so that the day is placed in that month's cycle.
        if (position.DividendSchedule == DividendPaymentSchedule.Quarterly)
        {
            position.DividendQuarterMonth = DateUtils.QuarterMonthFromYearMonth(quoteDividendDate.Month);
        }
        position.DividendDay = quoteDividendDate.Day;
    }

    private sealed class QuoteFetchResult
    {
        public QuoteFetchResult(Dictionary<string, Quote> quotes, MarketDataProviderFailure? failure = null)
        {
            Quotes = quotes;
            Failure = failure;
        }

        public Dictionary<string, Quote> Quotes { get; }

        public MarketDataProviderFailure? Failure { get; }
    }
}
