/*
 * Turns a brokerage positions CSV export into Position objects, each carrying the current price,
 * previous close, cost basis and an estimated dividend schedule and amount. CanImport probes only
 * the first eight rows and turns any failure into false. Import reads the whole file and locates
 * the header row by its column names. It then maps each later row through a case-insensitive
 * name-to-index lookup, skipping unusable rows and counting them. Every numeric cell passes
 * through TryParseDecimal, which strips currency, percent and thousands marks and reads
 * parentheses as a negative sign.
 */
using Microsoft.VisualBasic.FileIO;
using NodaTime;
using System.Globalization;
using System.IO;

namespace StockTracker;

/// <summary>
/// Imports positions from a Charles Schwab positions CSV export.
/// </summary>
public sealed class SchwabPositionsCsvImporter : IPortfolioImporter
{
    public static readonly PortfolioImportFormat SchwabFormat = new(
        "schwab-positions-csv",
        "Charles Schwab Positions CSV (.csv)",
        "Schwab positions CSV (*.csv)|*.csv");

    public PortfolioImportFormat Format => SchwabFormat;

    /// <summary>
    /// Returns false instead of throwing for a blank path, a missing file, a non-.csv extension, a
    /// parse failure or an unrecognized layout; the header must fall within the first eight rows to
    /// be found here.
    /// </summary>
    public bool CanImport(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) ||
            !File.Exists(filePath) ||
            !string.Equals(Path.GetExtension(filePath), ".csv", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            var rows = ReadCsvRows(filePath, maxRows: 8);
            return FindHeaderRow(rows) >= 0;
        }
        catch
        {
            return false;
        }
    }

    public PortfolioImportResult Import(string filePath)
    {
        var rows = ReadCsvRows(filePath);
        // Rows above the header are ignored, so title lines ahead of the column names do not break
        // the import.
        var headerRowIndex = FindHeaderRow(rows);

        if (headerRowIndex < 0)
        {
            throw new InvalidOperationException(
                "The selected CSV does not look like a Schwab positions export.");
        }

        var headers = BuildHeaderMap(rows[headerRowIndex]);
        RequireColumns(headers, "Symbol", "Qty (Quantity)", "Price");

        var positions = new List<Position>();
        var warnings = new List<string>();
        var skippedRowCount = 0;

        for (var index = headerRowIndex + 1; index < rows.Count; index++)
        {
            var row = rows[index];

            // Blank rows, including trailing ones, are passed over without adding to the skipped
            // count.
            if (row.Length == 0 || row.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            var symbol = GetValue(row, headers, "Symbol").Trim();
            // A row with no symbol or with a quantity that is missing, unparsable, zero or
            // negative is counted as skipped but gets no warning.
            if (string.IsNullOrWhiteSpace(symbol) ||
                !TryGetDecimal(row, headers, "Qty (Quantity)", out var quantity) ||
                quantity <= 0m)
            {
                skippedRowCount++;
                continue;
            }

            // A missing price is the only skip reason that also adds a warning.
            if (!TryGetDecimal(row, headers, "Price", out var currentPrice))
            {
                skippedRowCount++;
                warnings.Add($"Skipped {symbol}: missing price.");
                continue;
            }

            // The per-share cost is preferred; when it is absent or not positive it is derived
            // from the total, e.g. Cost Basis "$1,500.00" with quantity 10 gives 150.
            var costBasisPerShare = TryGetDecimal(row, headers, "Cost/Share", out var schwabCostBasis)
                ? schwabCostBasis
                : 0m;

            if (costBasisPerShare <= 0m &&
                TryGetDecimal(row, headers, "Cost Basis", out var totalCostBasis) &&
                quantity > 0m)
            {
                costBasisPerShare = totalCostBasis / quantity;
            }

            var lastDividend = GetValue(row, headers, "Last Div (Last Dividend)");
            var exDividendDate = GetValue(row, headers, "Ex-Div (Ex-Dividend Date)");
            var assetType = GetValue(row, headers, "Asset Type");
            // Dividend data counts only when both the last-dividend and ex-dividend cells hold
            // something other than empty, "N/A" or "--".
            var hasDividendData = !IsUnavailableValue(lastDividend) && !IsUnavailableValue(exDividendDate);
            var isMoneyMarketFund = IsMoneyMarketFund(assetType);
            // An ex-dividend cell that is not an exact MM/dd/yyyy date leaves the default
            // LocalDate, even when hasDividendData is true.
            var lastExDividendDate = TryParseLocalDate(exDividendDate, out var parsedExDividendDate)
                ? parsedExDividendDate
                : default(LocalDate);

            // A money market asset type forces Monthly whatever the dividend cells hold; otherwise
            // the schedule is Quarterly with dividend data and None without.
            var paymentSchedule = isMoneyMarketFund
                ? DividendPaymentSchedule.Monthly
                : hasDividendData
                    ? DividendPaymentSchedule.Quarterly
                    : DividendPaymentSchedule.None;

            var annualDividendPerShare = 0m;

            if (paymentSchedule != DividendPaymentSchedule.None &&
                TryGetPercent(row, headers, "Div Yld (Dividend Yield)", out var dividendYield) &&
                currentPrice > 0m)
            {
                // Yield arrives as a fraction, so price 50 and "4.00%" give 2.00 a year. Monthly
                // schedules store 2.00 / 12 rounded to 0.1667, while Quarterly stores 2.0000.
                var annualDividend = currentPrice * dividendYield;

                annualDividendPerShare = paymentSchedule == DividendPaymentSchedule.Monthly
                    ? Math.Round(annualDividend / 12m, 4)
                    : Math.Round(annualDividend, 4);
            }

            var position = Position.Create(
                ticker: symbol,
                costBasis: costBasisPerShare,
                shares: quantity,
                annualDividendPerShare: annualDividendPerShare,
                paymentSchedule: paymentSchedule,
                lastExDividendDate: lastExDividendDate,
                quoteProviderType: QuoteProviderType.Stock);

            position.CurrentPrice = currentPrice;
            // Previous close is rebuilt from the day's dollar change: price 100 and change
            // "(1.50)" parse to -1.50 and give 101.50. With no change value, previous close equals
            // the current price.
            position.PreviousClose = TryGetDecimal(row, headers, "Price Chng $ (Price Change $)", out var priceChange)
                ? currentPrice - priceChange
                : currentPrice;

            positions.Add(position);
        }

        if (positions.Count == 0)
        {
            throw new InvalidOperationException(
                "The selected Schwab positions export did not contain any importable positions.");
        }

        return new PortfolioImportResult(Format, positions, warnings, skippedRowCount);
    }

    /// <summary>
    /// Quoted fields are honored, so a value like "$1,234.56" stays one field, and whitespace is
    /// trimmed. A null from ReadFields becomes an empty array, which Import treats as a blank row.
    /// When maxRows is given, reading stops once that many rows are collected.
    /// </summary>
    internal static List<string[]> ReadCsvRows(string filePath, int? maxRows = null)
    {
        var rows = new List<string[]>();

        using var parser = new TextFieldParser(filePath)
        {
            TextFieldType = FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true,
            TrimWhiteSpace = true
        };

        parser.SetDelimiters(",");

        while (!parser.EndOfData)
        {
            var fields = parser.ReadFields() ?? Array.Empty<string>();
            rows.Add(fields);

            if (maxRows.HasValue && rows.Count >= maxRows.Value)
            {
                break;
            }
        }

        return rows;
    }

    /// <summary>
    /// Returns the index of the first row naming all four columns, or -1; because Asset Type is
    /// required here, a file lacking it is rejected even though Import itself only requires three
    /// columns.
    /// </summary>
    private static int FindHeaderRow(IReadOnlyList<string[]> rows)
    {
        for (var index = 0; index < rows.Count; index++)
        {
            var headers = BuildHeaderMap(rows[index]);

            if (headers.ContainsKey("Symbol") &&
                headers.ContainsKey("Qty (Quantity)") &&
                headers.ContainsKey("Price") &&
                headers.ContainsKey("Asset Type"))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Lookups ignore case, blank headers are dropped, and when a name repeats the first column
    /// index wins.
    /// </summary>
    private static Dictionary<string, int> BuildHeaderMap(string[] row)
    {
        var headers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < row.Length; index++)
        {
            var header = row[index]?.Trim();
            if (!string.IsNullOrWhiteSpace(header) && !headers.ContainsKey(header))
            {
                headers.Add(header, index);
            }
        }

        return headers;
    }

    private static void RequireColumns(
        Dictionary<string, int> headers,
        params string[] columnNames)
    {
        var missingColumns = columnNames
            .Where(column => !headers.ContainsKey(column))
            .ToArray();

        if (missingColumns.Length > 0)
        {
            throw new InvalidOperationException(
                $"The Schwab positions export is missing required columns: {string.Join(", ", missingColumns)}.");
        }
    }

    /// <summary>
    /// An unknown column or a row shorter than the header yields an empty string, which every
    /// parser here treats as unavailable.
    /// </summary>
    private static string GetValue(
        string[] row,
        Dictionary<string, int> headers,
        string columnName)
    {
        if (!headers.TryGetValue(columnName, out var index) || index < 0 || index >= row.Length)
        {
            return string.Empty;
        }

        return row[index] ?? string.Empty;
    }

    private static bool TryGetDecimal(
        string[] row,
        Dictionary<string, int> headers,
        string columnName,
        out decimal value)
    {
        return TryParseDecimal(GetValue(row, headers, columnName), out value);
    }

    private static bool TryGetPercent(
        string[] row,
        Dictionary<string, int> headers,
        string columnName,
        out decimal value)
    {
        // The parsed number is divided by 100, so "3.5%" becomes 0.035.
        if (TryParseDecimal(GetValue(row, headers, columnName), out var percentValue))
        {
            value = percentValue / 100m;
            return true;
        }

        value = 0m;
        return false;
    }

    /// <summary>
    /// "($1,234.50)" is flagged as parenthesized, stripped to "1234.50" and returned as -1234.50.
    /// Parentheses on only one side are still removed but do not negate. NumberStyles.Number also
    /// accepts a leading minus, and parsing uses invariant culture, so a comma is never read as a
    /// decimal point.
    /// </summary>
    internal static bool TryParseDecimal(string? rawValue, out decimal value)
    {
        value = 0m;

        if (IsUnavailableValue(rawValue))
        {
            return false;
        }

        var cleaned = rawValue!.Trim();
        var isNegativeParentheticalValue = cleaned.StartsWith("(", StringComparison.Ordinal) &&
            cleaned.EndsWith(")", StringComparison.Ordinal);

        cleaned = cleaned.Trim('(', ')');
        cleaned = cleaned
            .Replace("$", string.Empty, StringComparison.Ordinal)
            .Replace("%", string.Empty, StringComparison.Ordinal)
            .Replace(",", string.Empty, StringComparison.Ordinal);

        if (decimal.TryParse(
            cleaned,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out value))
        {
            if (isNegativeParentheticalValue)
            {
                value = -value;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Only two-digit month and day with a four-digit year parse; any other shape returns false
    /// with the default LocalDate.
    /// </summary>
    internal static bool TryParseLocalDate(string? rawValue, out LocalDate localDate)
    {
        var value = rawValue?.Trim() ?? string.Empty;

        if (DateTime.TryParseExact(
            value,
            "MM/dd/yyyy",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsedDate))
        {
            localDate = LocalDate.FromDateTime(parsedDate);
            return true;
        }

        localDate = default;
        return false;
    }

    /// <summary>
    /// Surrounding whitespace is ignored before comparing, so " -- " also counts as unavailable.
    /// </summary>
    private static bool IsUnavailableValue(string? rawValue)
    {
        var value = rawValue?.Trim();

        return string.IsNullOrWhiteSpace(value) ||
            string.Equals(value, "N/A", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "--", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Substring match ignoring case; a null asset type compares as null, which is not &gt;= 0, so
    /// it returns false.
    /// </summary>
    private static bool IsMoneyMarketFund(string? assetType)
    {
        return assetType?.IndexOf("Money Market", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
