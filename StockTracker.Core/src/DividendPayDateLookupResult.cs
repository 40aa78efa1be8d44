using NodaTime;

namespace StockTracker;

/// <summary>
/// Represents the result of looking up a dividend pay date.
/// </summary>
public sealed class DividendPayDateLookupResult
{
    /// <summary>
    /// The constructor is private, so instances come only from the factories and With methods,
    /// which fix the confidence level.
    /// </summary>
    private DividendPayDateLookupResult(
        LocalDate? payDate,
        DividendPaymentSchedule? schedule,
        decimal? dividendAmountPerShare,
        DividendPayDateLookupConfidence confidence,
        string sourceName,
        string sourceUrl,
        string message)
    {
        PayDate = payDate;
        Schedule = schedule;
        DividendAmountPerShare = dividendAmountPerShare;
        Confidence = confidence;
        // Null text is stored as an empty string, so the string properties are never null.
        SourceName = sourceName ?? string.Empty;
        SourceUrl = sourceUrl ?? string.Empty;
        Message = message ?? string.Empty;
    }

    /// <summary>
    /// Gets the lookup pay date.
    /// </summary>
    public LocalDate? PayDate { get; }

    /// <summary>
    /// Gets the lookup schedule.
    /// </summary>
    public DividendPaymentSchedule? Schedule { get; }

    /// <summary>
    /// Gets the dividend amount per share.
    /// </summary>
    public decimal? DividendAmountPerShare { get; }

    /// <summary>
    /// Gets the lookup confidence.
    /// </summary>
    public DividendPayDateLookupConfidence Confidence { get; }

    /// <summary>
    /// Gets the lookup source name.
    /// </summary>
    public string SourceName { get; }

    /// <summary>
    /// Gets the lookup source url.
    /// </summary>
    public string SourceUrl { get; }

    /// <summary>
    /// Gets the lookup message.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// Gets a value indicating whether the lookup found a pay date.
    /// </summary>
    public bool Found => PayDate.HasValue;

    /// <summary>
    /// Creates an exact successful result.
    /// </summary>
    public static DividendPayDateLookupResult FoundExact(
        LocalDate payDate,
        DividendPaymentSchedule? schedule,
        string sourceName,
        string sourceUrl,
        string message,
        decimal? dividendAmountPerShare = null)
    {
        // Exact, Estimated and Suggested results differ only in their confidence value; the fields
        // are stored the same way.
        return new(
            payDate,
            schedule,
            dividendAmountPerShare,
            DividendPayDateLookupConfidence.Exact,
            sourceName,
            sourceUrl,
            message);
    }

    /// <summary>
    /// Creates an estimated successful result.
    /// </summary>
    public static DividendPayDateLookupResult FoundEstimated(
        LocalDate payDate,
        DividendPaymentSchedule? schedule,
        string sourceName,
        string sourceUrl,
        string message,
        decimal? dividendAmountPerShare = null)
    {
        return new(
            payDate,
            schedule,
            dividendAmountPerShare,
            DividendPayDateLookupConfidence.Estimated,
            sourceName,
            sourceUrl,
            message);
    }

    /// <summary>
    /// Creates a suggested successful result.
    /// </summary>
    public static DividendPayDateLookupResult FoundSuggested(
        LocalDate payDate,
        DividendPaymentSchedule? schedule,
        string sourceName,
        string sourceUrl,
        string message,
        decimal? dividendAmountPerShare = null)
    {
        return new(
            payDate,
            schedule,
            dividendAmountPerShare,
            DividendPayDateLookupConfidence.Suggested,
            sourceName,
            sourceUrl,
            message);
    }

    /// <summary>
    /// Returns a copy with an updated pay date.
    /// </summary>
    public DividendPayDateLookupResult WithPayDate(LocalDate payDate)
    {
        // The With methods return a new instance and keep confidence, source and message, so a
        // date recomputed from an exact result still reports Exact confidence.
        return new(
            payDate,
            Schedule,
            DividendAmountPerShare,
            Confidence,
            SourceName,
            SourceUrl,
            Message);
    }

    /// <summary>
    /// Returns a copy with an updated pay date and schedule.
    /// </summary>
    public DividendPayDateLookupResult WithPayDateAndSchedule(
        LocalDate payDate,
        DividendPaymentSchedule? schedule)
    {
        // The schedule passed in replaces the current one even when it is null; the dividend
        // amount is carried over.
        return new(
            payDate,
            schedule,
            DividendAmountPerShare,
            Confidence,
            SourceName,
            SourceUrl,
            Message);
    }

    /// <summary>
    /// Returns a copy with an updated pay date, schedule, and dividend amount.
    /// </summary>
    public DividendPayDateLookupResult WithPayDateScheduleAndDividendAmount(
        LocalDate payDate,
        DividendPaymentSchedule? schedule,
        decimal? dividendAmountPerShare)
    {
        // All three values are replaced; a null amount clears the previous one.
        return new(
            payDate,
            schedule,
            dividendAmountPerShare,
            Confidence,
            SourceName,
            SourceUrl,
            Message);
    }

    /// <summary>
    /// Creates a result that did not find a pay date.
    /// </summary>
    public static DividendPayDateLookupResult NotFound(string message)
    {
        // Not-found results carry no source and no date; Found is false and confidence is None.
        return new(
            null,
            null,
            null,
            DividendPayDateLookupConfidence.None,
            string.Empty,
            string.Empty,
            message);
    }
}
