/*
 * Contract for a format-specific importer that tests and reads portfolio files.
 */
namespace StockTracker;

public interface IPortfolioImporter
{
    PortfolioImportFormat Format { get; }

    bool CanImport(string filePath);

    PortfolioImportResult Import(string filePath);
}
