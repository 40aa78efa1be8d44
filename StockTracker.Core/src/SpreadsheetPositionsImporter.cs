using System.Globalization;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using NodaTime;
using NodaTime.Text;

namespace StockTracker;

/// <summary>
/// Imports positions from any spreadsheet (an XLSX workbook or a CSV file) whose columns are found
/// by their header text, including the CSV that <see cref="PortfolioCsvExporter"/> writes.
/// </summary>
public sealed class SpreadsheetPositionsImporter : IPortfolioImporter
{
    public static readonly PortfolioImportFormat XlsxFormat = new(
        "spreadsheet-xlsx",
        "Spreadsheet (.xlsx)",
        "Excel workbook (*.xlsx)|*.xlsx");

    public static readonly PortfolioImportFormat CsvFormat = new(
        "spreadsheet-csv",
        "Spreadsheet CSV (.csv)",
        "CSV file (*.csv)|*.csv");

    /// <summary>
    /// Header texts are compared with case, spaces and punctuation removed, so "Qty (Quantity)"
    /// is looked up as "qtyquantity".
    /// </summary>
    private static readonly Dictionary<string, SpreadsheetPositionField> HeaderFields = new()
    {
        ["symbol"] = SpreadsheetPositionField.Symbol,
        ["ticker"] = SpreadsheetPositionField.Symbol,
        ["shares"] = SpreadsheetPositionField.Shares,
        ["quantity"] = SpreadsheetPositionField.Shares,
        ["qty"] = SpreadsheetPositionField.Shares,
        ["qtyquantity"] = SpreadsheetPositionField.Shares,
        ["currentprice"] = SpreadsheetPositionField.CurrentPrice,
        ["price"] = SpreadsheetPositionField.CurrentPrice,
        ["lastprice"] = SpreadsheetPositionField.CurrentPrice,
        ["purchaseprice"] = SpreadsheetPositionField.PurchasePrice,
        ["costshare"] = SpreadsheetPositionField.PurchasePrice,
        ["costpershare"] = SpreadsheetPositionField.PurchasePrice,
        ["averagecost"] = SpreadsheetPositionField.PurchasePrice,
        ["costbasis"] = SpreadsheetPositionField.CostBasis,
        ["previousclose"] = SpreadsheetPositionField.PreviousClose,
        ["dividendpershare"] = SpreadsheetPositionField.DividendPerShare,
        ["dividend"] = SpreadsheetPositionField.DividendPerShare,
        ["lastdivlastdividend"] = SpreadsheetPositionField.DividendPerShare,
        ["dividendyield"] = SpreadsheetPositionField.DividendYield,
        ["divylddividendyield"] = SpreadsheetPositionField.DividendYield,
        ["dividendschedule"] = SpreadsheetPositionField.DividendSchedule,
        ["dividendfrequency"] = SpreadsheetPositionField.DividendSchedule,
        ["dividenddate"] = SpreadsheetPositionField.DividendDate,
        ["exdivexdividenddate"] = SpreadsheetPositionField.DividendDate,
        ["quotetype"] = SpreadsheetPositionField.QuoteType,
        ["assettype"] = SpreadsheetPositionField.QuoteType
    };

    private readonly string[] extensions;

    public SpreadsheetPositionsImporter(PortfolioImportFormat format, string[] extensions)
    {
        Format = format;
        this.extensions = extensions;
    }

    public PortfolioImportFormat Format { get; }

    public bool CanImport(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) ||
            !File.Exists(filePath) ||
            !extensions.Contains(Path.GetExtension(filePath), StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            return Analyze(filePath).SuggestedMapping != null;
        }
        catch
        {
            return false;
        }
    }

    public PortfolioImportResult Import(string filePath)
    {
        var mapping = Analyze(filePath).SuggestedMapping
            ?? throw new InvalidOperationException(
                "The selected spreadsheet has no header row with Symbol and Shares columns.");

        var positions = new List<Position>();
        var warnings = new List<string>();
        var skippedRowCount = 0;
        var rows = mapping.Sheet.Rows;

        for (var index = mapping.HeaderRowIndex + 1; index < rows.Count; index++)
        {
            var row = rows[index];

            // Fully blank rows are ignored without counting them as skipped.
            if (row.Length == 0 || row.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            var symbol = GetValue(row, mapping, SpreadsheetPositionField.Symbol).Trim();
            // Rows without a symbol or a positive quantity, such as totals or cash lines, are
            // counted as skipped without a warning.
            if (string.IsNullOrWhiteSpace(symbol) ||
                !TryGetDecimal(row, mapping, SpreadsheetPositionField.Shares, out var quantity) ||
                quantity <= 0m)
            {
                skippedRowCount++;
                continue;
            }

            // A sheet without a price column imports with no price; the next refresh fetches it.
            // Where the column exists, a row with no price is dropped and reported.
            var currentPrice = 0m;
            if (mapping.Columns.ContainsKey(SpreadsheetPositionField.CurrentPrice) &&
                !TryGetDecimal(row, mapping, SpreadsheetPositionField.CurrentPrice, out currentPrice))
            {
                skippedRowCount++;
                warnings.Add($"Skipped {symbol}: missing price.");
                continue;
            }

            var purchasePrice = TryGetDecimal(row, mapping, SpreadsheetPositionField.PurchasePrice, out var price)
                ? price
                : 0m;

            // The total cost basis is used only when the per-share price is missing, zero or negative.
            if (purchasePrice <= 0m &&
                TryGetDecimal(row, mapping, SpreadsheetPositionField.CostBasis, out var totalCostBasis))
            {
                purchasePrice = totalCostBasis / quantity;
            }

            // The dividend per share is the amount of one payment; the yield is a percent, so
            // "4.00%" and "4" both mean 4 %. Without a readable schedule a dividend payer is taken
            // as quarterly, as the Schwab import does.
            var hasDividendAmount = TryGetDecimal(row, mapping, SpreadsheetPositionField.DividendPerShare, out var dividendPerShare);
            var hasDividendYield = TryGetDecimal(row, mapping, SpreadsheetPositionField.DividendYield, out var dividendYield);
            var schedule = Enum.TryParse<DividendPaymentSchedule>(
                GetValue(row, mapping, SpreadsheetPositionField.DividendSchedule).Trim(), ignoreCase: true, out var parsedSchedule)
                ? parsedSchedule
                : dividendPerShare > 0m || dividendYield > 0m
                    ? DividendPaymentSchedule.Quarterly
                    : DividendPaymentSchedule.None;

            positions.Add(new Position
            {
                Symbol = symbol,
                Shares = quantity,
                PurchasePrice = purchasePrice,
                CurrentPrice = currentPrice,
                // Without a previous close the position shows no daily change.
                PreviousClose = TryGetDecimal(row, mapping, SpreadsheetPositionField.PreviousClose, out var previousClose)
                    ? previousClose
                    : currentPrice,
                MonthlyDividendPerShare = hasDividendAmount
                    ? Position.CalculateMonthlyDividend(dividendPerShare, schedule)
                    : hasDividendYield
                        ? Math.Round(currentPrice * dividendYield / 100m, 4) / 12m
                        : 0m,
                DividendSchedule = schedule,
                DividendDate = TryParseDate(GetValue(row, mapping, SpreadsheetPositionField.DividendDate), out var dividendDate)
                    ? dividendDate
                    : default,
                QuoteType = GetValue(row, mapping, SpreadsheetPositionField.QuoteType).Contains("Crypto", StringComparison.OrdinalIgnoreCase)
                    ? QuoteProviderType.Crypto
                    : QuoteProviderType.Stock
            });
        }

        // A sheet with a header but no usable positions is treated as an error, not as an empty
        // result.
        if (positions.Count == 0)
        {
            throw new InvalidOperationException(
                "The selected spreadsheet did not contain any importable positions.");
        }

        return new PortfolioImportResult(Format, positions, warnings, skippedRowCount);
    }

    /// <summary>
    /// Reads every sheet and suggests the header row that names the most fields. A header must name
    /// at least Symbol and Shares; on a tie the earliest sheet and row win.
    /// </summary>
    public SpreadsheetImportAnalysis Analyze(string filePath)
    {
        var sheets = Format == XlsxFormat
            ? ReadWorkbookSheets(filePath)
            : new List<SpreadsheetImportSheet>
            {
                new(Path.GetFileNameWithoutExtension(filePath), SchwabPositionsCsvImporter.ReadCsvRows(filePath))
            };

        SpreadsheetImportMapping? best = null;
        for (var sheetIndex = 0; sheetIndex < sheets.Count; sheetIndex++)
        {
            var sheet = sheets[sheetIndex];
            for (var rowIndex = 0; rowIndex < sheet.Rows.Count; rowIndex++)
            {
                var columns = MapHeaderRow(sheet.Rows[rowIndex]);
                if (columns.ContainsKey(SpreadsheetPositionField.Symbol) &&
                    columns.ContainsKey(SpreadsheetPositionField.Shares) &&
                    (best == null || columns.Count > best.Score))
                {
                    best = new SpreadsheetImportMapping(sheetIndex, sheet, rowIndex, columns, columns.Count, sheets.Count);
                }
            }
        }

        return new SpreadsheetImportAnalysis(sheets, best);
    }

    /// <summary>
    /// If a field's header repeats, the first column wins.
    /// </summary>
    private static Dictionary<SpreadsheetPositionField, int> MapHeaderRow(string[] row)
    {
        var columns = new Dictionary<SpreadsheetPositionField, int>();
        for (var index = 0; index < row.Length; index++)
        {
            var header = new string((row[index] ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            if (HeaderFields.TryGetValue(header, out var field))
            {
                columns.TryAdd(field, index);
            }
        }

        return columns;
    }

    /// <summary>
    /// Reads each worksheet's cells as text, placing each cell in the column its reference names, so
    /// cells left empty in the file stay empty here.
    /// </summary>
    private static List<SpreadsheetImportSheet> ReadWorkbookSheets(string filePath)
    {
        using var document = SpreadsheetDocument.Open(filePath, isEditable: false);
        var workbookPart = document.WorkbookPart!;
        var sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable
            .Elements<SharedStringItem>()
            .Select(item => item.InnerText)
            .ToArray() ?? Array.Empty<string>();
        // Style indexes whose number format shows a percent: built-in 9 (0%) and 10 (0.00%), or a
        // custom format with "%".
        var stylesheet = workbookPart.WorkbookStylesPart?.Stylesheet;
        var customPercentFormats = stylesheet?.NumberingFormats?.Elements<NumberingFormat>()
            .Where(format => format.FormatCode?.Value?.Contains('%') == true)
            .Select(format => format.NumberFormatId?.Value)
            .ToHashSet() ?? new HashSet<uint?>();
        var percentStyles = stylesheet?.CellFormats?.Elements<CellFormat>()
            .Select(format => format.NumberFormatId?.Value is 9 or 10 || customPercentFormats.Contains(format.NumberFormatId?.Value))
            .ToArray() ?? Array.Empty<bool>();

        var sheets = new List<SpreadsheetImportSheet>();
        foreach (var sheet in workbookPart.Workbook.Descendants<Sheet>())
        {
            var worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id!);
            var rows = new List<string[]>();
            foreach (var row in worksheetPart.Worksheet.Descendants<Row>())
            {
                var values = new List<string>();
                foreach (var cell in row.Elements<Cell>())
                {
                    var columnIndex = cell.CellReference?.Value is { } reference
                        ? reference.TakeWhile(char.IsLetter).Aggregate(0, (sum, letter) => (sum * 26) + char.ToUpperInvariant(letter) - 'A' + 1) - 1
                        : values.Count;
                    while (values.Count < columnIndex)
                    {
                        values.Add(string.Empty);
                    }

                    values.Add(GetCellText(cell, sharedStrings, percentStyles));
                }

                rows.Add(values.ToArray());
            }

            sheets.Add(new SpreadsheetImportSheet(sheet.Name?.Value ?? string.Empty, rows));
        }

        return sheets;
    }

    /// <summary>
    /// A number is given in plain form, as the cell shows it: 5.0000000000000002E-5 as
    /// 0.000050000000000000002, and a percent cell's 0.04 as "4.00%".
    /// </summary>
    private static string GetCellText(Cell cell, string[] sharedStrings, bool[] percentStyles)
    {
        if (cell.DataType?.Value == CellValues.SharedString)
        {
            return sharedStrings[int.Parse(cell.CellValue!.Text, CultureInfo.InvariantCulture)];
        }

        if ((cell.DataType == null || cell.DataType.Value == CellValues.Number) &&
            decimal.TryParse(cell.CellValue?.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            var style = cell.StyleIndex?.Value ?? 0;
            return style < percentStyles.Length && percentStyles[style]
                ? (number * 100m).ToString(CultureInfo.InvariantCulture) + "%"
                : number.ToString(CultureInfo.InvariantCulture);
        }

        return cell.DataType?.Value == CellValues.InlineString
            ? cell.InlineString?.InnerText ?? string.Empty
            : cell.CellValue?.Text ?? string.Empty;
    }

    /// <summary>
    /// A missing column or a short row yields an empty string, so optional columns never throw.
    /// </summary>
    private static string GetValue(string[] row, SpreadsheetImportMapping mapping, SpreadsheetPositionField field)
    {
        return mapping.Columns.TryGetValue(field, out var index) && index < row.Length
            ? row[index] ?? string.Empty
            : string.Empty;
    }

    private static bool TryGetDecimal(string[] row, SpreadsheetImportMapping mapping, SpreadsheetPositionField field, out decimal value)
    {
        return SchwabPositionsCsvImporter.TryParseDecimal(GetValue(row, mapping, field), out value);
    }

    /// <summary>
    /// Accepts the Schwab form MM/dd/yyyy, the exporter's yyyy-MM-dd, and a workbook's date serial
    /// number (days since 1899-12-30).
    /// </summary>
    private static bool TryParseDate(string rawValue, out LocalDate date)
    {
        if (SchwabPositionsCsvImporter.TryParseLocalDate(rawValue, out date))
        {
            return true;
        }

        var isoResult = LocalDatePattern.Iso.Parse(rawValue.Trim());
        if (isoResult.Success)
        {
            date = isoResult.Value;
            return true;
        }

        if (double.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) &&
            serial >= 1 && serial < 2958466)
        {
            date = LocalDate.FromDateTime(DateTime.FromOADate(serial));
            return true;
        }

        return false;
    }
}
