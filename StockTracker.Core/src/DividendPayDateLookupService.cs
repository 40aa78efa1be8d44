namespace StockTracker;

/// <summary>
/// Coordinates dividend pay-date lookup methods.
/// </summary>
public sealed class DividendPayDateLookupService(
    IReadOnlyList<IDividendPayDateLookupMethod> methods)
{
    /// <summary>
    /// A null method list gives a service that finds nothing, rather than one that throws.
    /// </summary>
    private readonly IReadOnlyList<IDividendPayDateLookupMethod> methods = methods
        ?? Array.Empty<IDividendPayDateLookupMethod>();

    /// <summary>
    /// Creates the default dividend pay-date lookup service.
    /// </summary>
    public static DividendPayDateLookupService CreateDefault()
    {
        // Methods are tried in this order, so the earlier sources win whenever they succeed.
        return new DividendPayDateLookupService(
        [
            new NasdaqDividendPayDateLookupMethod(),
            new StockAnalysisDividendPayDateLookupMethod(),
            new SearchResultDividendPayDateLookupMethod(),
        ]);
    }

    /// <summary>
    /// Attempts each configured lookup method until one succeeds.
    /// </summary>
    public async Task<DividendPayDateLookupResult> LookupAsync(
        Position position,
        CancellationToken cancellationToken = default)
    {
        if (position is null)
        {
            return DividendPayDateLookupResult.NotFound("No position was selected.");
        }

        // Crypto positions are rejected before any source is contacted.
        if (position.QuoteType == QuoteProviderType.Crypto)
        {
            return DividendPayDateLookupResult.NotFound("Crypto positions do not pay dividends.");
        }

        foreach (IDividendPayDateLookupMethod method in methods)
        {
            // Cancellation is checked between methods, so no method starts after the token is
            // cancelled.
            cancellationToken.ThrowIfCancellationRequested();

            // A method that throws is treated like one that found nothing, so one failing source
            // does not stop the others. An OperationCanceledException from the caller's token is
            // passed on.
            try
            {
                DividendPayDateLookupResult result = await method.TryLookupAsync(position, cancellationToken);
                if (result.Found)
                {
                    return result;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Continue with the next method.
            }
        }

        // This is reached when the list is empty or every method failed or found no date.
        return DividendPayDateLookupResult.NotFound("No dividend pay date could be found for " + position.Symbol + ".");
    }
}
