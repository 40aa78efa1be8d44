/*
 * Results of analyzing a spreadsheet for import. Each sheet keeps its raw rows as string arrays.
 * An optional suggested mapping picks one sheet by index, its header row, and the column index for
 * each position field. It also carries a score and the sheet count. These classes only carry
 * values set in their constructors.
 */
namespace StockTracker;

public sealed class SpreadsheetImportAnalysis
{
    public SpreadsheetImportAnalysis(
        IReadOnlyList<SpreadsheetImportSheet> sheets,
        SpreadsheetImportMapping? suggestedMapping)
    {
        Sheets = sheets;
        SuggestedMapping = suggestedMapping;
    }

    public IReadOnlyList<SpreadsheetImportSheet> Sheets { get; }

    public SpreadsheetImportMapping? SuggestedMapping { get; }
}

public sealed class SpreadsheetImportSheet
{
    public SpreadsheetImportSheet(string name, IReadOnlyList<string[]> rows)
    {
        // A null, empty or whitespace name falls back to "Sheet", so Name always has visible text.
        Name = string.IsNullOrWhiteSpace(name) ? "Sheet" : name;
        Rows = rows;
    }

    public string Name { get; }
    public IReadOnlyList<string[]> Rows { get; }
}

public sealed class SpreadsheetImportMapping
{
    public SpreadsheetImportMapping(
        int sheetIndex,
        SpreadsheetImportSheet sheet,
        int headerRowIndex,
        IReadOnlyDictionary<SpreadsheetPositionField, int> columns,
        int score,
        int sheetCount)
    {
        SheetIndex = sheetIndex;
        Sheet = sheet;
        HeaderRowIndex = headerRowIndex;
        // The columns are copied into a new dictionary, so later changes to the caller's
        // dictionary don't alter this mapping.
        Columns = new Dictionary<SpreadsheetPositionField, int>(columns);
        Score = score;
        SheetCount = sheetCount;
    }

    public int SheetIndex { get; }
    public SpreadsheetImportSheet Sheet { get; }
    public int HeaderRowIndex { get; }
    public IReadOnlyDictionary<SpreadsheetPositionField, int> Columns { get; }
    public int Score { get; }
    public int SheetCount { get; }
}
