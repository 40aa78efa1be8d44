/*
 * Fetches a symbol's dividend data from Nasdaq's JSON dividend API and turns it into a next pay
 * date (exact or estimated), a payment schedule and a per-share amount. TryLookupAsync tries the
 * "stocks" asset class, then "etf", sending one request per class through TryLookupAssetClassAsync
 * and stopping at the first found result. ParseLookupResult extracts and dedupes the payment
 * dates, infers a schedule from the median gap between them, and returns the earliest date on or
 * after today. Failing that, it projects a date forward from past payments according to the
 * schedule. The injected HttpClient and today provider are the only instance state, and every
 * parsing and estimation method is static and takes today as a parameter.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using NodaTime;

namespace StockTracker;

/// <summary>
/// Looks up dividend pay dates from Nasdaq's public dividend-history API.
/// </summary>
public sealed class NasdaqDividendPayDateLookupMethod : IDividendPayDateLookupMethod
{
    /// <summary>
    /// Reported both as Name and as the source name inside every found result.
    /// </summary>
    private const string SourceNameValue = "Nasdaq dividend history";
    private readonly HttpClient httpClient;
    /// <summary>
    /// Read once per asset-class attempt; the static parsing methods receive the date as an
    /// argument rather than reading the clock.
    /// </summary>
    private readonly Func<LocalDate> todayProvider;

    /// <summary>
    /// Default wiring uses a new HttpClient and the machine's local current date.
    /// </summary>
    public NasdaqDividendPayDateLookupMethod()
        : this(new HttpClient(), static () => LocalDate.FromDateTime(DateTime.Today))
    {
    }

    /// <summary>
    /// Both arguments are required; a null for either throws ArgumentNullException.
    /// </summary>
    public NasdaqDividendPayDateLookupMethod(HttpClient httpClient, Func<LocalDate> todayProvider)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.todayProvider = todayProvider ?? throw new ArgumentNullException(nameof(todayProvider));
    }

    public string Name => SourceNameValue;

    public async Task<DividendPayDateLookupResult> TryLookupAsync(
        Position position,
        CancellationToken cancellationToken)
    {
        // A null position or a blank symbol returns NotFound without any network request.
        if (position == null || string.IsNullOrWhiteSpace(position.Symbol))
        {
            return DividendPayDateLookupResult.NotFound(
                "No symbol was available for dividend pay date lookup.");
        }

        DividendPayDateLookupResult lastResult = null;
        // "etf" is queried only when "stocks" finds nothing, and the first Found result wins;
        // cancellation is checked before each request.
        foreach (var assetClass in new[] { "stocks", "etf" })
        {
            cancellationToken.ThrowIfCancellationRequested();

            var result = await TryLookupAssetClassAsync(
                    position.Symbol,
                    assetClass,
                    cancellationToken);
            if (result.Found)
            {
                return result;
            }

            // Keeps the latest miss so that, when both classes fail, the caller sees the ETF
            // attempt's message.
            lastResult = result;
        }

        return lastResult ?? DividendPayDateLookupResult.NotFound(
            "Nasdaq dividend history did not return dividend data for " + position.Symbol + ".");
    }

    private async Task<DividendPayDateLookupResult> TryLookupAssetClassAsync(
        string symbol,
        string assetClass,
        CancellationToken cancellationToken)
    {
        // The request goes to the API URL, while the found result records the human-facing
        // dividend-history page as its source.
        var lookupUrl = BuildLookupUrl(symbol, assetClass);
        var historyUrl = BuildHistoryUrl(symbol, assetClass);
        using var request = new HttpRequestMessage(HttpMethod.Get, lookupUrl);
        // Browser-style User-Agent, Accept, Origin and Referer headers are set on every request.
        request.Headers.UserAgent.ParseAdd("Mozilla/5.0");
        request.Headers.Accept.ParseAdd("application/json, text/plain, */*");
        request.Headers.TryAddWithoutValidation("Origin", "https://www.nasdaq.com");
        request.Headers.Referrer = new Uri("https://www.nasdaq.com/");

        using var response = await httpClient.SendAsync(request, cancellationToken);
        // A non-success status becomes NotFound rather than an exception; exceptions thrown by
        // SendAsync itself are not caught here.
        if (!response.IsSuccessStatusCode)
        {
            return DividendPayDateLookupResult.NotFound(
                "Nasdaq dividend history did not return dividend data for " + symbol + ".");
        }

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        return ParseLookupResult(symbol, historyUrl, json, todayProvider());
    }

    internal static DividendPayDateLookupResult ParseLookupResult(
        string symbol,
        string sourceUrl,
        string json,
        LocalDate today)
    {
        // Drops dates not after 1900-01-01 and collapses duplicate payment dates, keeping a record
        // that has an amount (true sorts first in OrderByDescending), then sorts newest first.
        // Example: the top-level date 03/15/2024 with no amount and a row for 03/15/2024 at 0.24
        // collapse to the 0.24 record.
        var records = ParsePaymentRecords(json)
            .Where(static record => record.PaymentDate > new LocalDate(1900, 1, 1))
            .GroupBy(static record => record.PaymentDate)
            .Select(static group => group
                .OrderByDescending(static record => record.AmountPerShare.HasValue)
                .First())
            .OrderByDescending(static record => record.PaymentDate)
            .ToArray();
        var dates = records
            .Select(static record => record.PaymentDate)
            .ToArray();
        // Empty when the JSON is blank, has no usable data, or contains no parseable dates.
        if (dates.Length == 0)
        {
            return DividendPayDateLookupResult.NotFound(
                "Nasdaq dividend history did not include payment dates for " + symbol + ".");
        }

        var schedule = InferSchedule(dates);
        // Today itself counts as upcoming; with no match, FirstOrDefault yields default LocalDate,
        // which cannot collide with a real date because all dates are after 1900.
        var upcomingPayDate = dates
            .Where(date => date >= today)
            .OrderBy(static date => date)
            .FirstOrDefault();
        if (upcomingPayDate != default)
        {
            // Prefers the amount recorded for that exact date, falling back to the newest known
            // amount.
            return DividendPayDateLookupResult.FoundExact(
                upcomingPayDate,
                schedule,
                SourceNameValue,
                sourceUrl,
                $"Found {symbol} dividend pay date on {SourceNameValue}.",
                FindAmountForPayDate(records, upcomingPayDate) ?? FindLatestAmount(records));
        }

        // Only past dates remain here, so the next date is projected from the schedule and the
        // amount is the newest known one.
        var estimatedPayDate = EstimateNextPayDate(dates, schedule, today);
        if (estimatedPayDate.HasValue)
        {
            return DividendPayDateLookupResult.FoundEstimated(
                estimatedPayDate.Value,
                schedule,
                SourceNameValue,
                sourceUrl,
                $"Estimated {symbol} dividend pay date from {SourceNameValue} payment history.",
                FindLatestAmount(records));
        }

        return DividendPayDateLookupResult.NotFound(
            "Nasdaq dividend history did not include enough payment history for " + symbol + ".");
    }

    private static string BuildLookupUrl(string symbol, string assetClass)
    {
        // Both parts are escaped, so "BRK/B" becomes "BRK%2FB" instead of adding a path segment.
        return "https://api.nasdaq.com/api/quote/"
               + Uri.EscapeDataString(symbol)
               + "/dividends?assetclass="
               + Uri.EscapeDataString(assetClass);
    }

    private static string BuildHistoryUrl(string symbol, string assetClass)
    {
        return $"https://www.nasdaq.com/market-activity/{Uri.EscapeDataString(assetClass)}/{Uri.EscapeDataString(symbol)}/dividend-history";
    }

    /// <summary>
    /// Records are yielded lazily, and the JsonDocument stays open until enumeration ends;
    /// malformed JSON throws from Parse on first enumeration.
    /// </summary>
    private static IEnumerable<DividendPaymentRecord> ParsePaymentRecords(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            yield break;
        }

        using var document = System.Text.Json.JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("data", out var data)
            || data.ValueKind == System.Text.Json.JsonValueKind.Null)
        {
            yield break;
        }

        // The top-level date is yielded first, with no amount; rows then supply dated amounts.
        if (TryGetDateProperty(data, "dividendPaymentDate", out var upcomingPayDate))
        {
            yield return new DividendPaymentRecord(upcomingPayDate, null);
        }

        // Missing dividends or rows, or rows that are not an array, end the sequence after at most
        // the top-level date.
        if (!data.TryGetProperty("dividends", out var dividends)
            || !dividends.TryGetProperty("rows", out var rows)
            || rows.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            yield break;
        }

        foreach (var row in rows.EnumerateArray())
        {
            // Rows whose paymentDate is missing, non-string, "N/A" or not in MM/dd/yyyy form are
            // skipped.
            if (TryGetDateProperty(row, "paymentDate", out var date))
            {
                yield return new DividendPaymentRecord(date, TryGetAmount(row));
            }
        }
    }

    private static decimal? TryGetAmount(System.Text.Json.JsonElement element)
    {
        // The first of the three property names that yields a positive amount wins.
        foreach (var propertyName in new[] { "amount", "cashAmount", "dividendAmount" })
        {
            if (TryGetDecimalProperty(element, propertyName, out var amount))
            {
                return amount;
            }
        }

        return null;
    }

    private static bool TryGetDecimalProperty(
        System.Text.Json.JsonElement element,
        string propertyName,
        out decimal amount)
    {
        amount = 0m;
        if (!element.TryGetProperty(propertyName, out var propertyValue))
        {
            return false;
        }

        // A numeric value must fit a decimal and be positive; zero or negative returns false even
        // though amount was assigned.
        if (propertyValue.ValueKind == System.Text.Json.JsonValueKind.Number
            && propertyValue.TryGetDecimal(out amount))
        {
            return amount > 0m;
        }

        return propertyValue.ValueKind == System.Text.Json.JsonValueKind.String
               && TryParseDividendAmount(propertyValue.GetString(), out amount);
    }

    private static bool TryParseDividendAmount(string value, out decimal amount)
    {
        amount = 0m;
        if (string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "N/A", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Strips dollar signs and thousands separators, so " $1,234.50 " becomes "1234.50" and
        // parses to 1234.50; negative values parse but are rejected by the positivity check.
        var cleanValue = value.Trim()
            .Replace("$", string.Empty, StringComparison.Ordinal)
            .Replace(",", string.Empty, StringComparison.Ordinal);
        return decimal.TryParse(
                   cleanValue,
                   NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                   CultureInfo.InvariantCulture,
                   out amount)
               && amount > 0m;
    }

    private static decimal? FindAmountForPayDate(
        IEnumerable<DividendPaymentRecord> records,
        LocalDate payDate)
    {
        // Returns null when no record for that date carries an amount.
        return records
            .Where(record => record.PaymentDate == payDate && record.AmountPerShare.HasValue)
            .Select(static record => record.AmountPerShare)
            .FirstOrDefault();
    }

    private static decimal? FindLatestAmount(IEnumerable<DividendPaymentRecord> records)
    {
        return records
            .Where(static record => record.AmountPerShare.HasValue)
            .OrderByDescending(static record => record.PaymentDate)
            .Select(static record => record.AmountPerShare)
            .FirstOrDefault();
    }

    private static bool TryGetDateProperty(
        System.Text.Json.JsonElement element,
        string propertyName,
        out LocalDate date)
    {
        date = default;
        if (!element.TryGetProperty(propertyName, out var propertyValue)
            || propertyValue.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return false;
        }

        return TryParseNasdaqDate(propertyValue.GetString(), out date);
    }

    private static bool TryParseNasdaqDate(string value, out LocalDate date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(value) || string.Equals(value, "N/A", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Requires two-digit month and day: "03/15/2024" parses, "3/15/2024" does not.
        if (DateTime.TryParseExact(
                value.Trim(),
                "MM/dd/yyyy",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsedDate))
        {
            date = LocalDate.FromDateTime(parsedDate);
            return true;
        }

        return false;
    }

    private static DividendPaymentSchedule InferSchedule(IReadOnlyList<LocalDate> dates)
    {
        // With fewer than two dates there is no gap to measure, so Yearly is assumed.
        if (dates.Count < 2)
        {
            return DividendPaymentSchedule.Yearly;
        }

        var orderedDates = dates.OrderBy(static date => date).ToArray();
        var gapDays = new List<double>();
        for (var index = 1; index < orderedDates.Length; index++)
        {
            gapDays.Add((orderedDates[index].ToDateTimeUnspecified() - orderedDates[index - 1].ToDateTimeUnspecified()).TotalDays);
        }

        // Takes the upper median for even counts: gaps [30, 91, 92, 182] give index 2, which is 92
        // and therefore Quarterly.
        var medianGap = gapDays.OrderBy(static gap => gap).ElementAt(gapDays.Count / 2);
        // Thresholds in days: up to 45 is Monthly, up to 120 Quarterly, up to 230 Semiannually,
        // otherwise Yearly.
        if (medianGap <= 45)
        {
            return DividendPaymentSchedule.Monthly;
        }

        if (medianGap <= 120)
        {
            return DividendPaymentSchedule.Quarterly;
        }

        if (medianGap <= 230)
        {
            return DividendPaymentSchedule.Semiannually;
        }

        return DividendPaymentSchedule.Yearly;
    }

    private static LocalDate? EstimateNextPayDate(
        IReadOnlyList<LocalDate> dates,
        DividendPaymentSchedule schedule,
        LocalDate today)
    {
        // Sorted again here, so the method does not depend on the caller's ordering.
        var lastPayDate = dates.OrderByDescending(static date => date).First();
        switch (schedule)
        {
            case DividendPaymentSchedule.Monthly:
                // Monthly estimates reuse the day of month of the latest payment.
                return NextMonthlyDate(today, lastPayDate.Day);
            case DividendPaymentSchedule.Quarterly:
                return NextQuarterlyDate(today, dates);
            case DividendPaymentSchedule.Semiannually:
                return NextMonthPatternDate(today, dates, 6);
            case DividendPaymentSchedule.Yearly:
                return NextYearlyDate(today, lastPayDate.Month, lastPayDate.Day);
            default:
                return null;
        }
    }

    /// <summary>
    /// Example: today 2024-02-20 with day 31 clamps to 2024-02-29, which is kept; with day 15,
    /// 2024-02-15 has passed, so the result is 2024-03-15.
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
        // Up to eight recent payments define which months pay and the median day. Example: months
        // {3,6,9,12}, days [14,15,15,16] give day 15; from today 2024-04-10, April and May are
        // skipped and the result is 2024-06-15.
        var recentDates = dates.OrderByDescending(static date => date).Take(8).ToArray();
        var months = recentDates.Select(static date => date.Month).Distinct().OrderBy(static month => month).ToArray();
        var day = MedianDay(recentDates);
        // The scan starts in today's month, where a candidate earlier than today is passed over in
        // favour of later months.
        for (var index = 0; index < 15; index++)
        {
            var currentPeriod = today.PlusMonths(index);
            if (!months.Contains(currentPeriod.Month))
            {
                continue;
            }

            var candidate = CreateClampedDate(currentPeriod.Year, currentPeriod.Month, day);
            if (candidate >= today)
            {
                return candidate;
            }
        }

        // If no scanned month qualifies, the method steps forward from the latest payment in
        // three-month increments.
        return NextMonthPatternDate(today, dates, 3);
    }

    private static LocalDate? NextMonthPatternDate(
        LocalDate today,
        IReadOnlyList<LocalDate> dates,
        int monthInterval)
    {
        // PlusMonths clamps to month end, so the day can drift: Aug 31 plus six months is Feb 28
        // (or 29), and six more months gives Aug 28.
        var candidate = dates.OrderByDescending(static date => date).First();
        while (candidate < today)
        {
            candidate = candidate.PlusMonths(monthInterval);
        }

        return candidate;
    }

    private static LocalDate NextYearlyDate(LocalDate today, int month, int day)
    {
        // The same month and day this year, or next year if already passed; Feb 29 clamps to Feb
        // 28 in non-leap years.
        var candidate = CreateClampedDate(today.Year, month, day);
        if (candidate < today)
        {
            candidate = CreateClampedDate(today.Year + 1, month, day);
        }

        return candidate;
    }

    private static int MedianDay(IEnumerable<LocalDate> dates)
    {
        var days = dates.Select(static date => date.Day).OrderBy(static day => day).ToArray();
        // Upper median for even counts; an empty input would throw, but callers always pass at
        // least one date.
        return days[days.Length / 2];
    }

    private static LocalDate CreateClampedDate(int year, int month, int day)
    {
        // Clamps the day to the month's length, for example (2023, 2, 31) becomes 2023-02-28.
        var daysInMonth = CalendarSystem.Iso.GetDaysInMonth(year, month);
        return new LocalDate(year, month, Math.Min(day, daysInMonth));
    }

    /// <summary>
    /// One payment date with an optional positive per-share amount.
    /// </summary>
    private readonly record struct DividendPaymentRecord(LocalDate PaymentDate, decimal? AmountPerShare);
}
