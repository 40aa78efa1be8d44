/*
 * Builds dividend chart data for a window of days that starts today. Build expands each eligible
 * holding's schedule into payment dates and sums the amounts per symbol and per day. It then puts
 * a combined Total series ahead of the per-symbol series. Each series keeps its payments by day,
 * and chart points and multi-line tooltip text are built from these. BuildStackedBarSegments
 * stacks the visible per-symbol amounts for each day into rectangles, which
 * StackedBarSegment.Contains hit-tests against a chart coordinate. The other classes hold results
 * whose properties are set only in their constructors.
 */
using System.Collections.ObjectModel;
using NodaTime;
using ScottPlot;

namespace StockTracker;

public sealed class DividendChartData
{
    public DividendChartData(
        DateTime startDate,
        DateTime endDate,
        double[] dayNumbers,
        ObservableCollection<DividendChartSeries> series)
    {
        StartDate = startDate;
        EndDate = endDate;
        DayNumbers = dayNumbers;
        Series = series;

        // TotalDividend sums the first series flagged as total. When there is none, as when no
        // position pays inside the window, it is 0.
        var total = series.FirstOrDefault(s => s.IsTotal);
        TotalDividend = total?.Values.Sum() ?? 0d;
    }

    public DateTime StartDate { get; }

    public DateTime EndDate { get; }

    public double[] DayNumbers { get; }

    public ObservableCollection<DividendChartSeries> Series { get; }

    public double TotalDividend { get; }
}

/// <summary>
/// One plotted day of one series. DayIndex is the offset from the window start and indexes the
/// series' Values array, while DayNumber is the x value.
/// </summary>
public sealed class DividendChartPoint
{
    public DividendChartPoint(int dayIndex, DateTime date, double dayNumber, double amount, string tooltipText)
    {
        DayIndex = dayIndex;
        Date = date;
        DayNumber = dayNumber;
        Amount = amount;
        TooltipText = tooltipText;
    }

    public int DayIndex { get; }

    public DateTime Date { get; }

    public double DayNumber { get; }

    public double Amount { get; }

    public string TooltipText { get; }
}

/// <summary>
/// One rectangle in a day's stack, spanning ValueBase to Value vertically and Width centred on
/// DayNumber horizontally.
/// </summary>
internal sealed class StackedBarSegment
{
    public StackedBarSegment(
        DividendChartSeries series,
        DividendChartPoint point,
        double dayNumber,
        double valueBase,
        double value,
        double width)
    {
        Series = series;
        Point = point;
        DayNumber = dayNumber;
        ValueBase = valueBase;
        Value = value;
        Width = width;
    }

    public DividendChartSeries Series { get; }

    public DividendChartPoint Point { get; }

    public double DayNumber { get; }

    public double ValueBase { get; }

    public double Value { get; }

    public double Width { get; }

    /// <summary>
    /// Inclusive box test, and Min/Max make it independent of which bound is larger. For example,
    /// DayNumber 100 with Width 0.8 accepts x from 99.6 to 100.4.
    /// </summary>
    public bool Contains(double x, double y)
    {
        double halfWidth = Width / 2d;
        double bottom = Math.Min(ValueBase, Value);
        double top = Math.Max(ValueBase, Value);

        return x >= DayNumber - halfWidth &&
               x <= DayNumber + halfWidth &&
               y >= bottom &&
               y <= top;
    }
}

internal static class DividendChartDataBuilder
{
    /// <summary>
    /// A dayCount of zero gives no days and an empty result, while a negative dayCount makes
    /// Enumerable.Range throw.
    /// </summary>
    public static DividendChartData Build(IEnumerable<Position> positions, int dayCount)
    {
        DateTime start = DateTime.Today;
        LocalDate startDate = LocalDate.FromDateTime(start);
        // The end date is inclusive, so dayCount 30 covers today plus the next 29 days.
        LocalDate endDate = startDate.PlusDays(dayCount - 1);

        double[] dayNumbers = Enumerable.Range(0, dayCount)
            .Select(offset => NumericConversion.ToNumber(start.AddDays(offset)))
            .ToArray();

        // BuildPositionSeries is lazy, and ToList runs it once so the list can be walked twice
        // below.
        var positionSeries = BuildPositionSeries(positions, startDate, endDate, dayCount).ToList();
        var series = new ObservableCollection<DividendChartSeries>();

        // With no paying positions the collection stays empty, so there is no Total series and
        // TotalDividend is 0.
        if (positionSeries.Count > 0)
        {
            double[] totals = new double[dayCount];
            // Merges every symbol's payments for a given day into one list so the Total tooltip
            // can list them all.
            var totalPayments = new Dictionary<int, List<DividendChartPayment>>();

            foreach (var item in positionSeries)
            {
                for (int i = 0; i < dayCount; i++)
                    totals[i] += item.Values[i];

                foreach (var payment in item.PaymentsByDay)
                {
                    if (!totalPayments.TryGetValue(payment.Key, out var payments))
                    {
                        payments = [];
                        totalPayments[payment.Key] = payments;
                    }

                    payments.AddRange(payment.Value);
                }
            }

            // Total is inserted first, ahead of the symbol series. BuildStackedBarSegments leaves
            // it out of the stacks.
            series.Add(new DividendChartSeries(
                "Total",
                totals,
                BuildPoints("Total", totals, totalPayments, dayNumbers, start, isTotal: true),
                isTotal: true,
                plotColor: ScottPlot.Color.FromHex("#E5E7EB"),
                paymentsByDay: totalPayments));

            foreach (var item in positionSeries)
                series.Add(item);
        }

        return new DividendChartData(
            start.Date,
            start.Date.AddDays(dayCount - 1),
            dayNumbers,
            series);
    }

    /// <summary>
    /// The dictionaries ignore case, so "abc" and "ABC" merge into one series under whichever
    /// spelling came first. Their sorting makes series order and colour assignment alphabetical by
    /// symbol.
    /// </summary>
    private static IEnumerable<DividendChartSeries> BuildPositionSeries(
        IEnumerable<Position> positions,
        LocalDate start,
        LocalDate end,
        int dayCount)
    {
        var grouped = new SortedDictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        var paymentDetails = new SortedDictionary<string, Dictionary<int, List<DividendChartPayment>>>(StringComparer.OrdinalIgnoreCase);

        foreach (var position in positions ?? [])
        {
            if (!HasPlottableDividend(position))
                continue;

            // Each payment date gets shares times the per-payment dividend, computed in decimal
            // and then turned into double. For example, 100 shares at 0.25 gives 25.0 per payment.
            double paymentAmount = (double)(position.Shares * position.DividendPerShare);
            if (paymentAmount <= 0)
                continue;

            foreach (var paymentDate in GetPaymentDates(position, start, end))
            {
                // Day offset from the window start, and the guard keeps it a valid index into the
                // values array.
                int day = Period.DaysBetween(start, paymentDate);
                if (day < 0 || day >= dayCount)
                    continue;

                if (!grouped.TryGetValue(position.Symbol, out var values))
                {
                    values = new double[dayCount];
                    grouped[position.Symbol] = values;
                    paymentDetails[position.Symbol] = [];
                }

                // Uses += because several positions with the same symbol can pay on the same day.
                values[day] += paymentAmount;
                paymentDetails[position.Symbol].TryAdd(day, []);
                paymentDetails[position.Symbol][day].Add(new DividendChartPayment(
                    position.Symbol,
                    paymentDate.ToDateTimeUnspecified(),
                    paymentAmount,
                    position.Shares,
                    position.DividendPerShare,
                    position.DividendSchedule));
            }
        }

        // The index only advances for series that are returned, so colours follow the alphabetical
        // symbol order from the first palette entry.
        int colorIndex = 0;
        foreach (var item in grouped)
        {
            if (!item.Value.Any(value => value > 0))
                continue;

            yield return new DividendChartSeries(
                item.Key,
                item.Value,
                BuildPoints(
                    item.Key,
                    item.Value,
                    paymentDetails[item.Key],
                    Enumerable.Range(0, dayCount)
                        .Select(offset => NumericConversion.ToNumber(start.ToDateTimeUnspecified().AddDays(offset)))
                        .ToArray(),
                    start.ToDateTimeUnspecified(),
                    isTotal: false),
                isTotal: false,
                plotColor: GetSeriesColor(colorIndex++),
                paymentsByDay: paymentDetails[item.Key]);
        }
    }

    /// <summary>
    /// Only days with a positive amount get a point, so Points is sparse and in day order. DayIndex
    /// ties each point back to Values.
    /// </summary>
    private static IReadOnlyList<DividendChartPoint> BuildPoints(
        string seriesName,
        double[] values,
        IReadOnlyDictionary<int, List<DividendChartPayment>> paymentsByDay,
        double[] dayNumbers,
        DateTime startDate,
        bool isTotal)
    {
        var points = new List<DividendChartPoint>();

        for (int i = 0; i < values.Length; i++)
        {
            if (values[i] <= 0)
                continue;

            // A day without recorded payments gets an empty list, so the tooltip still builds.
            paymentsByDay.TryGetValue(i, out var payments);
            var date = startDate.AddDays(i);

            points.Add(new DividendChartPoint(
                i,
                date,
                dayNumbers[i],
                values[i],
                BuildTooltip(seriesName, date, values[i], payments ?? [], isTotal)));
        }

        return points;
    }

    /// <summary>
    /// The first two lines are the date and the amount, with currency formatted by the current
    /// culture. The Total tooltip adds a payment count, "1 payment" or "3 payments", followed by
    /// one line per payment sorted by symbol.
    /// </summary>
    private static string BuildTooltip(
        string seriesName,
        DateTime date,
        double amount,
        IReadOnlyList<DividendChartPayment> payments,
        bool isTotal)
    {
        var lines = new List<string>
        {
            isTotal ? date.ToString("MM/dd/yyyy") : $"{seriesName} - {date:MM/dd/yyyy}",
            isTotal ? $"Total: {amount:C2}" : $"Dividend: {amount:C2}"
        };

        if (isTotal)
        {
            lines.Add($"{payments.Count} payment{(payments.Count == 1 ? string.Empty : "s")}");
            lines.AddRange(payments
                .OrderBy(p => p.Symbol)
                .Select(p => $"{p.Symbol}: {p.Amount:C2} ({p.Shares:N2} shares x {p.DividendPerShare:C4}, {p.Schedule})"));
        }
        else
        {
            // Only the first payment's shares and rate are shown, while the Dividend line above
            // carries the day's combined amount.
            var payment = payments.FirstOrDefault();
            if (payment != null)
            {
                lines.Add($"{payment.Shares:N2} shares x {payment.DividendPerShare:C4}");
                lines.Add($"Schedule: {payment.Schedule}");
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    private static ScottPlot.Color GetSeriesColor(int index)
    {
        // Teal, amber, pink, blue, violet, green, rose, orange, cyan, fuchsia.
        string[] colors =
        [
            "#2DD4BF", "#FBBF24", "#F472B6", "#60A5FA", "#A78BFA",
            "#34D399", "#FB7185", "#F97316", "#22D3EE", "#E879F9"
        ];

        // The palette repeats every ten series, so index 12 picks entry 12 % 10 = 2, the third
        // colour.
        return ScottPlot.Color.FromHex(colors[index % colors.Length]);
    }

    /// <summary>
    /// A holding is eligible only for stock quotes, with a symbol, a regular schedule,
    /// positive monthly dividend and shares, and a set dividend date.
    /// </summary>
    internal static bool HasPlottableDividend(Position position) =>
        position != null &&
        position.QuoteType == QuoteProviderType.Stock &&
        !string.IsNullOrWhiteSpace(position.Symbol) &&
        position.DividendSchedule != DividendPaymentSchedule.None &&
        position.DividendSchedule != DividendPaymentSchedule.Irregularly &&
        position.MonthlyDividendPerShare > 0 &&
        position.Shares > 0 &&
        position.DividendDate != LocalDate.MinIsoValue;

    /// <summary>
    /// For every year from the one before start to the one after end, yields one date in each month
    /// in phase with the anchor month, then keeps only dates inside start to end. The day of month
    /// is the DividendDate day, clamped to the month's length.
    /// </summary>
    private static IEnumerable<LocalDate> GetPaymentDates(Position position, LocalDate start, LocalDate end)
    {
        if (position.DividendSchedule == DividendPaymentSchedule.Irregularly)
        {
            if (position.DividendDate >= start && position.DividendDate <= end)
                yield return position.DividendDate;

            yield break;
        }

        // An unmapped schedule gives 0, which yields no dates and keeps IsPaymentMonth from taking
        // a modulo by zero.
        int intervalMonths = GetIntervalMonths(position.DividendSchedule);
        if (intervalMonths <= 0)
            yield break;

        for (int year = start.Year - 1; year <= end.Year + 1; year++)
        {
            for (int month = 1; month <= 12; month++)
            {
                if (!IsPaymentMonth(position.DividendDate.Month, month, intervalMonths))
                    continue;

                LocalDate paymentDate = CreateClampedLocalDate(year, month, position.DividendDate.Day);
                if (paymentDate >= start && paymentDate <= end)
                    yield return paymentDate;
            }
        }
    }

    private static int GetIntervalMonths(DividendPaymentSchedule schedule) => schedule switch
    {
        DividendPaymentSchedule.Monthly => 1,
        DividendPaymentSchedule.Quarterly => 3,
        DividendPaymentSchedule.Semiannually => 6,
        DividendPaymentSchedule.Yearly => 12,
        _ => 0
    };

    private static bool IsPaymentMonth(int anchorMonth, int month, int intervalMonths)
    {
        int difference = month - anchorMonth;
        // Adding the interval before the second modulo turns C#'s negative remainders
        // non-negative. With anchor 11 and interval 3, month 2 gives -9, then 0, so it matches.
        // Month 3 gives -8 % 3 = -2, then (-2 + 3) % 3 = 1, so it does not. The matching months
        // are 2, 5, 8 and 11.
        return ((difference % intervalMonths) + intervalMonths) % intervalMonths == 0;
    }

    /// <summary>
    /// Null data or a non-positive width gives an empty list.
    /// </summary>
    internal static IReadOnlyList<StackedBarSegment> BuildStackedBarSegments(DividendChartData data, double barWidth)
    {
        var segments = new List<StackedBarSegment>();
        if (data == null || barWidth <= 0)
            return segments;

        // For each day, stacks the visible non-total series in collection order. A hidden series
        // neither draws nor adds height. For example, A = 2 and B = 3 give A from 0 to 2 and B
        // from 2 to 5.
        for (int dayIndex = 0; dayIndex < data.DayNumbers.Length; dayIndex++)
        {
            double running = 0d;

            foreach (var series in data.Series.Where(series => !series.IsTotal && series.IsVisible))
            {
                double value = series.Values[dayIndex];
                if (value <= 0)
                    continue;

                // A positive value always has a matching point from BuildPoints, but the lookup
                // scans Points for every series on every day.
                var point = series.Points.FirstOrDefault(point => point.DayIndex == dayIndex);
                if (point != null)
                    segments.Add(new StackedBarSegment(series, point, data.DayNumbers[dayIndex], running, running + value, barWidth));

                // Height is added after the segment, so each segment starts where the one below
                // ended.
                running += value;
            }
        }

        return segments;
    }

    /// <summary>
    /// Keeps month-end anchors valid: day 31 becomes 28 in February 2023 and 30 in April.
    /// </summary>
    private static LocalDate CreateClampedLocalDate(int year, int month, int day)
    {
        int daysInMonth = DateTime.DaysInMonth(year, month);
        return new LocalDate(year, month, Math.Min(day, daysInMonth));
    }

}

/// <summary>
/// One payment of one position on one day. Amount is the computed double, while Shares and
/// DividendPerShare keep their decimal values for tooltip text.
/// </summary>
internal sealed class DividendChartPayment
{
    public DividendChartPayment(
        string symbol,
        DateTime date,
        double amount,
        decimal shares,
        decimal dividendPerShare,
        DividendPaymentSchedule schedule)
    {
        Symbol = symbol;
        Date = date;
        Amount = amount;
        Shares = shares;
        DividendPerShare = dividendPerShare;
        Schedule = schedule;
    }

    public string Symbol { get; }

    public DateTime Date { get; }

    public double Amount { get; }

    public decimal Shares { get; }

    public decimal DividendPerShare { get; }

    public DividendPaymentSchedule Schedule { get; }
}
