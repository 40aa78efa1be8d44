namespace StockTracker;

/// <summary>
/// Result of applying imported positions to the editable portfolio collection.
/// </summary>
public sealed class PortfolioImportApplyResult
{
    /// <summary>
    /// Gets or sets the number of holdings added.
    /// </summary>
    public int Added { get; set; }

    /// <summary>
    /// Gets or sets the number of existing holdings updated.
    /// </summary>
    public int Updated { get; set; }

    /// <summary>
    /// Gets or sets the number of existing holdings replaced.
    /// </summary>
    public int Replaced { get; set; }

    /// <summary>
    /// Gets the total number of holdings affected.
    /// </summary>
    public int Total => Added + Updated + Replaced;
}

/// <summary>
/// Runs portfolio import format adapters.
/// </summary>
public static class PortfolioImporterRegistry
{
    /// <summary>
    /// The order here is the order in which formats are offered. Two spreadsheet importers differ
    /// only by format and extension.
    /// </summary>
    private static readonly IPortfolioImporter[] RegisteredImporters =
    {
        new SchwabPositionsCsvImporter(),
        new SpreadsheetPositionsImporter(SpreadsheetPositionsImporter.XlsxFormat, new[] { ".xlsx" }),
        new SpreadsheetPositionsImporter(SpreadsheetPositionsImporter.CsvFormat, new[] { ".csv" })
    };

    public static IReadOnlyList<IPortfolioImporter> Importers => RegisteredImporters;

    /// <summary>
    /// A null importer is treated as the user not having picked a format, so it throws
    /// InvalidOperationException, not ArgumentNullException. The file path is passed through
    /// unchecked.
    /// </summary>
    public static PortfolioImportResult Import(string filePath, IPortfolioImporter importer)
    {
        if (importer == null)
        {
            throw new InvalidOperationException("Choose a portfolio export format.");
        }

        return importer.Import(filePath);
    }
}

/// <summary>
/// Describes a portfolio import format in the open-file dialog.
/// </summary>
public sealed class PortfolioImportFormat
{
    public PortfolioImportFormat(string id, string displayName, string fileDialogFilter)
    {
        Id = id;
        DisplayName = displayName;
        FileDialogFilter = fileDialogFilter;
    }

    /// <summary>
    /// Gets the stable format identifier.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Gets the human-readable format name.
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// Gets the open-file dialog filter fragment.
    /// </summary>
    public string FileDialogFilter { get; }
}
