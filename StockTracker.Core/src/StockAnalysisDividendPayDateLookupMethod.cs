/*
 * Finds a position's next dividend pay date from StockAnalysis dividend history pages, trying the
 * stocks page and then the ETF page for the symbol. Each page's HTML is scanned with regular
 * expressions for payment dates and optional per-share amounts, and duplicate dates are merged. A
 * payment on or after today gives an exact result. Otherwise the next date is projected from the
 * latest payments, using the page's stated frequency or one inferred from the gaps between
 * payments. ParseLookupResult depends only on its arguments, so it can be run on saved HTML with a
 * fixed date.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using NodaTime;
using NodaTime.Extensions;

namespace StockTracker;

public sealed class StockAnalysisDividendPayDateLookupMethod : IDividendPayDateLookupMethod
{
    private const string SourceNameValue = "StockAnalysis dividend history";
    private readonly HttpClient httpClient;
    /// <summary>
    /// Supplies the date treated as today when choosing between a listed upcoming payment and a
    /// projected one.
    /// </summary>
    private readonly Func<LocalDate> todayProvider;

    /// <summary>
    /// Creates its own HttpClient and uses the local system date.
    /// </summary>
    public StockAnalysisDividendPayDateLookupMethod()
        : this(new HttpClient(), static () => LocalDate.FromDateTime(DateTime.Today))
    {
    }

    public StockAnalysisDividendPayDateLookupMethod(
        HttpClient httpClient,
        Func<LocalDate> todayProvider)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.todayProvider = todayProvider ?? throw new ArgumentNullException(nameof(todayProvider));
    }

    public string Name => SourceNameValue;

    /// <summary>
    /// The first category that yields a found result wins. If neither does, the caller gets the
    /// reason from the last attempt, which is the ETF page.
    /// </summary>
    public async Task<DividendPayDateLookupResult> TryLookupAsync(Position position, CancellationToken cancellationToken)
    {
        if (position is null || string.IsNullOrWhiteSpace(position.Symbol))
            return DividendPayDateLookupResult.NotFound("No symbol was available for dividend pay date lookup.");

        DividendPayDateLookupResult? lastResult = null;
        foreach (var category in new[] { "stocks", "etf" })
        {
            // Cancellation is checked before each page request, so a cancel between the two
            // attempts stops before the second request.
            cancellationToken.ThrowIfCancellationRequested();

            var result = await TryLookupCategoryAsync(position.Symbol, category, cancellationToken);
            if (result.Found)
                return result;

            lastResult = result;
        }

        return lastResult ?? DividendPayDateLookupResult.NotFound($"StockAnalysis dividend history did not return dividend data for {position.Symbol}.");
    }

    private async Task<DividendPayDateLookupResult> TryLookupCategoryAsync(string symbol, string category, CancellationToken cancellationToken)
    {
        var lookupUrl = BuildLookupUrl(symbol, category);
        using var request = new HttpRequestMessage(HttpMethod.Get, lookupUrl);
        request.Headers.UserAgent.ParseAdd("Mozilla/5.0");
        request.Headers.Accept.ParseAdd("text/html,application/xhtml+xml");

        // A non-success status becomes a not-found result, but exceptions thrown by SendAsync are
        // not caught here and reach the caller.
        using var response = await httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
            return DividendPayDateLookupResult.NotFound($"StockAnalysis dividend history did not return dividend data for {symbol}.");

        var html = await response.Content.ReadAsStringAsync(cancellationToken);

        return ParseLookupResult(symbol, lookupUrl, html, todayProvider());
    }

    internal static DividendPayDateLookupResult ParseLookupResult(string symbol, string sourceUrl, string html, LocalDate today)
    {
        // Both regex passes can report the same date, once with an amount and once without.
        // Grouping by date and sorting records that have an amount first keeps one record per
        // date, preferring the one with an amount. For example, amt:"$0.25" followed by
        // pay:"2024-03-15" yields (2024-03-15, 0.25) and (2024-03-15, null), and 0.25 is kept. The
        // result is sorted newest first.
        var paymentRecords = ParsePaymentRecords(html)
            .Where(static record => record.PaymentDate > new LocalDate(1900, 1, 1))
            .GroupBy(static record => record.PaymentDate)
            .Select(static group => group.OrderByDescending(static record => record.AmountPerShare.HasValue).First())
            .OrderByDescending(static record => record.PaymentDate)
            .ToArray();
        var paymentDates = paymentRecords
            .Select(static record => record.PaymentDate)
            .ToArray();

        if (paymentDates.Length == 0)
            return DividendPayDateLookupResult.NotFound($"StockAnalysis dividend history did not include payment dates for {symbol}.");

        // The frequency stated on the page takes priority; inference from payment gaps is used
        // only when none can be read.
        var schedule = ParseSchedule(html) ?? InferSchedule(paymentDates);
        // LocalDate's default is year 1, which the 1900 filter has already excluded, so the
        // default here means no payment falls on or after today.
        var nextExactPayDate = paymentDates.Where(date => date >= today).OrderBy(date => date).FirstOrDefault();
        if (nextExactPayDate != default)
        {
            return DividendPayDateLookupResult.FoundExact(
                nextExactPayDate,
                schedule,
                SourceNameValue,
                sourceUrl,
                $"Found {symbol} dividend pay date on {SourceNameValue}.",
                FindAmountForPayDate(paymentRecords, nextExactPayDate) ?? FindLatestAmount(paymentRecords));
        }

        // All listed payments are in the past, so the next date is projected. EstimateNextPayDate
        // returns null only for the Irregularly and None schedules.
        var estimate = EstimateNextPayDate(paymentDates, schedule, today);
        if (estimate.HasValue)
        {
            return DividendPayDateLookupResult.FoundEstimated(
                estimate.Value,
                schedule,
                SourceNameValue,
                sourceUrl,
                $"Estimated {symbol} dividend pay date from {SourceNameValue} payment history.",
                FindLatestAmount(paymentRecords));
        }

        return DividendPayDateLookupResult.NotFound($"StockAnalysis dividend history did not include enough payment history for {symbol}.");
    }

    private static string BuildLookupUrl(string symbol, string category)
    {
        // The symbol is lowercased and URL-escaped into the page path. For example, "AAPL" with
        // category "stocks" becomes /stocks/aapl/dividend/.
        var pageSymbol = symbol.ToLowerInvariant();
        return $"https://stockanalysis.com/{category}/{Uri.EscapeDataString(pageSymbol)}/dividend/";
    }

    private static IEnumerable<DividendPaymentRecord> ParsePaymentRecords(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            yield break;

        // Matches an amt field followed by a pay date with no brace between them, so the amount
        // and date come from the same object. The amount is captured as raw text.
        var payFirstRegex = new Regex("amt:\"(?<amount>[^\"]+)\"[^{}]*pay:\"(?<date>\\d{4}-\\d{2}-\\d{2})\"", RegexOptions.CultureInvariant);
        foreach (Match match in payFirstRegex.Matches(html))
        {
            if (TryParseIsoDate(match.Groups["date"].Value, out var date))
                yield return new DividendPaymentRecord(date, TryParseDividendAmount(match.Groups["amount"].Value, out var amount) ? amount : null);
        }

        // The second pass finds every pay field, including those already matched above.
        // ParseLookupResult merges the duplicates by date.
        var payOnlyRegex = new Regex("pay:\"(?<date>\\d{4}-\\d{2}-\\d{2})\"", RegexOptions.CultureInvariant);
        foreach (Match match in payOnlyRegex.Matches(html))
        {
            // TryParseIsoDate also rejects strings that fit the digit pattern but aren't real
            // dates, such as 2024-02-30.
            if (TryParseIsoDate(match.Groups["date"].Value, out var date))
                yield return new DividendPaymentRecord(date, null);
        }
    }

    private static bool TryParseDividendAmount(string value, out decimal amount)
    {
        amount = 0m;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Dollar signs and commas are removed because the number styles below allow neither. For
        // example, " $1,234.50 " becomes "1234.50" and parses as 1234.50.
        var cleaned = value.Trim()
            .Replace("$", string.Empty, StringComparison.Ordinal)
            .Replace(",", string.Empty, StringComparison.Ordinal);

        // Zero and negative values parse but return false, so callers treat them as no amount.
        return decimal.TryParse(cleaned, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount) && amount > 0m;
    }

    private static decimal? FindAmountForPayDate(IEnumerable<DividendPaymentRecord> records, LocalDate payDate)
    {
        // Gives null when no record for that date has an amount.
        return records
            .Where(record => record.PaymentDate == payDate && record.AmountPerShare.HasValue)
            .Select(record => record.AmountPerShare)
            .FirstOrDefault();
    }

    private static decimal? FindLatestAmount(IEnumerable<DividendPaymentRecord> records)
    {
        // Gives the amount of the newest payment that has one, or null when none do.
        return records
            .Where(static record => record.AmountPerShare.HasValue)
            .OrderByDescending(static record => record.PaymentDate)
            .Select(static record => record.AmountPerShare)
            .FirstOrDefault();
    }

    private static DividendPaymentSchedule? ParseSchedule(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return null;

        // Only the first frequency field in the page is read.
        var match = Regex.Match(html, "frequency:\"(?<frequency>[^\"]+)\"", RegexOptions.CultureInvariant);
        if (!match.Success)
            return null;

        // Matching ignores case and surrounding spaces. Any other text yields null, so the caller
        // infers the schedule from payment gaps instead.
        return match.Groups["frequency"].Value.Trim().ToLowerInvariant() switch
        {
            "monthly" => DividendPaymentSchedule.Monthly,
            "quarterly" => DividendPaymentSchedule.Quarterly,
            "semi-annual" or "semiannually" => DividendPaymentSchedule.Semiannually,
            "annual" or "yearly" => DividendPaymentSchedule.Yearly,
            _ => null
        };
    }

    private static bool TryParseIsoDate(string value, out LocalDate date)
    {
        date = default;
        // The format must match exactly, with no extra text or whitespace.
        if (DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateTime))
        {
            date = LocalDate.FromDateTime(dateTime);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Uses the median gap between consecutive payments, taking the upper middle value when the
    /// count is even. For example, payments on Jan 15, Apr 15, Jul 15 and Oct 15 of 2024 give gaps
    /// of 91, 91 and 92 days. The median is 91, which is Quarterly. Fewer than two dates give
    /// Yearly.
    /// </summary>
    private static DividendPaymentSchedule InferSchedule(IReadOnlyList<LocalDate> dates)
    {
        if (dates.Count < 2)
            return DividendPaymentSchedule.Yearly;

        var orderedDates = dates.OrderBy(date => date).ToArray();
        var gaps = new List<double>();
        for (var i = 1; i < orderedDates.Length; i++)
            gaps.Add((orderedDates[i].ToDateTimeUnspecified() - orderedDates[i - 1].ToDateTimeUnspecified()).TotalDays);

        var medianGap = gaps.OrderBy(gap => gap).ElementAt(gaps.Count / 2);
        if (medianGap <= 45)
            return DividendPaymentSchedule.Monthly;
        if (medianGap <= 120)
            return DividendPaymentSchedule.Quarterly;
        if (medianGap <= 230)
            return DividendPaymentSchedule.Semiannually;

        return DividendPaymentSchedule.Yearly;
    }

    private static LocalDate? EstimateNextPayDate(IReadOnlyList<LocalDate> dates, DividendPaymentSchedule schedule, LocalDate today)
    {
        // The newest payment's day anchors the monthly projection, and its month and day anchor
        // the yearly one.
        var latest = dates.OrderByDescending(date => date).First();
        return schedule switch
        {
            DividendPaymentSchedule.Monthly => NextMonthlyDate(today, latest.Day),
            DividendPaymentSchedule.Quarterly => NextQuarterlyDate(today, dates),
            DividendPaymentSchedule.Semiannually => NextMonthPatternDate(today, dates, 6),
            DividendPaymentSchedule.Yearly => NextYearlyDate(today, latest.Month, latest.Day),
            _ => null
        };
    }

    /// <summary>
    /// Takes this month's date on the given day, clamped to the month's length. If that date is
    /// already past, it moves to next month. For example, today 2024-03-20 with day 15 gives
    /// 2024-04-15. Today 2024-02-10 with day 31 gives 2024-02-29.
    /// </summary>
    private static LocalDate NextMonthlyDate(LocalDate today, int day)
    {
        var candidate = CreateClampedDate(today.Year, today.Month, day);
        if (candidate < today)
        {
            var nextMonth = today.PlusMonths(1);
            candidate = CreateClampedDate(nextMonth.Year, nextMonth.Month, day);
        }

        return candidate;
    }

    private static LocalDate? NextQuarterlyDate(LocalDate today, IReadOnlyList<LocalDate> dates)
    {
        // Uses at most the 8 newest payments: their distinct months give the payment months, and
        // their median day gives the day.
        var recent = dates.OrderByDescending(date => date).Take(8).ToArray();
        var paymentMonths = recent.Select(date => date.Month).Distinct().OrderBy(month => month).ToArray();
        var day = MedianDay(recent);

        // Scans this month and the next 14 months for the first payment month whose clamped date
        // is on or after today. For example, with payments in Mar, Jun, Sep and Dec and today in
        // May, June is chosen.
        for (var offset = 0; offset < 15; offset++)
        {
            var monthStart = today.PlusMonths(offset);
            if (!paymentMonths.Contains(monthStart.Month))
                continue;

            var candidate = CreateClampedDate(monthStart.Year, monthStart.Month, day);
            if (candidate >= today)
                return candidate;
        }

        return NextMonthPatternDate(today, dates, 3);
    }

    /// <summary>
    /// Steps forward from the newest payment by whole months until the date is on or after today.
    /// For example, 2023-06-30 stepped by 6 months with today 2024-08-01 gives 2023-12-30, then
    /// 2024-06-30, then 2024-12-30. A day shortened by clamping stays shortened in later steps.
    /// </summary>
    private static LocalDate? NextMonthPatternDate(LocalDate today, IReadOnlyList<LocalDate> dates, int monthInterval)
    {
        var latest = dates.OrderByDescending(date => date).First();
        var candidate = latest;
        while (candidate < today)
            candidate = candidate.PlusMonths(monthInterval);

        return candidate;
    }

    /// <summary>
    /// A Feb 29 anchor becomes Feb 28 in non-leap years. If this year's date is past, next year's
    /// is used.
    /// </summary>
    private static LocalDate NextYearlyDate(LocalDate today, int month, int day)
    {
        var candidate = CreateClampedDate(today.Year, month, day);
        if (candidate < today)
            candidate = CreateClampedDate(today.Year + 1, month, day);
        return candidate;
    }

    /// <summary>
    /// Takes the upper middle value. For example, days 5, 15, 20 and 28 give 20. The sequence must
    /// be non-empty.
    /// </summary>
    private static int MedianDay(IEnumerable<LocalDate> dates)
    {
        var days = dates.Select(static date => date.Day).OrderBy(static day => day).ToArray();
        return days[days.Length / 2];
    }

    /// <summary>
    /// Caps the day at the month's length. For example, (2023, 2, 31) gives 2023-02-28.
    /// </summary>
    private static LocalDate CreateClampedDate(int year, int month, int day)
    {
        var daysInMonth = CalendarSystem.Iso.GetDaysInMonth(year, month);
        return new LocalDate(year, month, Math.Min(day, daysInMonth));
    }

    private readonly record struct DividendPaymentRecord(LocalDate PaymentDate, decimal? AmountPerShare);
}
