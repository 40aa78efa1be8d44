/*
 * Builds CSV text from positions: a header row, then one row per position, with invariant-culture
 * numbers, ISO dates and quoting for commas, quotes and line breaks. Export writes that text to a
 * UTF-8 file. The positions are materialized once so that each row's income weight can be computed
 * against the portfolio-wide yearly dividend total.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace StockTracker;

/// <summary>
/// Exports the loaded portfolio as CSV.
/// </summary>
public static class PortfolioCsvExporter
{
    /// <summary>
    /// Fifteen columns whose order must match the value order in the WriteRow call inside ToCsv.
    /// </summary>
    private static readonly string[] Headers =
    {
        "Symbol",
        "Shares",
        "Current Price",
        "Purchase Price",
        "Previous Close",
        "Dividend Per Share",
        "Dividend Schedule",
        "Dividend Date",
        "Quote Type",
        "Dividend History Url",
        "Annual Dividend Per Share",
        "Dividend Yield",
        "Yield On Cost",
        "Yearly Dividend",
        "Dividend Income Weight"
    };

    /// <summary>
    /// Writes the supplied positions to a CSV file.
    /// </summary>
    public static void Export(string filePath, IEnumerable<Position> positions)
    {
        // A blank path throws before anything is written.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Choose a CSV file to export.", nameof(filePath));
        }

        // Encoding.UTF8 causes WriteAllText to emit a byte-order mark.
        File.WriteAllText(filePath, ToCsv(positions), Encoding.UTF8);
    }

    /// <summary>
    /// Converts the supplied positions to CSV text.
    /// </summary>
    public static string ToCsv(IEnumerable<Position> positions)
    {
        // A null sequence produces a header-only CSV.
        var positionList = positions?.ToList() ?? new List<Position>();
        var totalYearlyDividend = positionList.Sum(static position => position.YearlyDividend);
        var builder = new StringBuilder();
        WriteRow(builder, Headers);

        foreach (var position in positionList)
        {
            WriteRow(
                builder,
                position.Symbol,
                FormatDecimal(position.Shares),
                FormatDecimal(position.CurrentPrice),
                FormatDecimal(position.PurchasePrice),
                FormatDecimal(position.PreviousClose),
                FormatDecimal(position.DividendPerShare),
                position.DividendSchedule.ToString(),
                FormatDate(position.DividendDate),
                position.QuoteType.ToString(),
                position.DividendHistoryUrl,
                FormatDecimal(position.YearlyDividendPerShare),
                FormatDecimal(position.Yield),
                FormatDecimal(position.YieldOnCost),
                FormatDecimal(position.YearlyDividend),
                FormatDecimal(CalculateDividendIncomeWeight(position, totalYearlyDividend)));
        }

        return builder.ToString();
    }

    private static decimal CalculateDividendIncomeWeight(Position position, decimal totalYearlyDividend)
    {
        // A fraction, not a percentage: 30 of a 120 total gives 0.25; a zero or negative total
        // gives 0 for every row, avoiding division by zero.
        return totalYearlyDividend <= 0m ? 0m : position.YearlyDividend / totalYearlyDividend;
    }

    private static void WriteRow(StringBuilder builder, params string[] values)
    {
        builder.AppendLine(string.Join(",", values.Select(Escape)));
    }

    private static string Escape(string value)
    {
        var cleanValue = value ?? string.Empty;
        // Quotes are doubled first, then the field is wrapped when it contains a comma, quote or
        // line break, so a"b becomes "a""b"; null becomes an empty field.
        if (cleanValue.Contains('"', StringComparison.Ordinal))
        {
            cleanValue = cleanValue.Replace("\"", "\"\"", StringComparison.Ordinal);
        }

        return cleanValue.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0
            ? cleanValue
            : "\"" + cleanValue + "\"";
    }

    private static string FormatDecimal(decimal value)
    {
        // No trailing zeros or group separators: 12.50 is written as 12.5.
        return value.ToString("0.#############################", CultureInfo.InvariantCulture);
    }

    private static string FormatDate(NodaTime.LocalDate value)
    {
        // Both default and MinIsoValue mean no date and produce an empty cell.
        return value == default || value == NodaTime.LocalDate.MinIsoValue
            ? string.Empty
            : value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
