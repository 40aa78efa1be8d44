/*
 * Confidence levels, and the contract each named source implements to look up a position's
 * dividend pay date.
 */
using NodaTime;

namespace StockTracker;

public enum DividendPayDateLookupConfidence
{
    None = 0,
    Estimated = 1,
    Exact = 2,
    Suggested = 3
}

public interface IDividendPayDateLookupMethod
{
    string Name { get; }
    Task<DividendPayDateLookupResult> TryLookupAsync(Position position, CancellationToken cancellationToken);
}
