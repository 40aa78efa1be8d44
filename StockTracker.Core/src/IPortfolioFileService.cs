using System.Collections.ObjectModel;

namespace StockTracker;

/// <summary>
/// Opens and saves portfolio files.
/// </summary>
public interface IPortfolioFileService
{
    void Save(string path, Version version, ObservableCollection<Position> positions);

    /// <summary>
    /// Loads a portfolio file; a file in an older form is brought to the current form first.
    /// </summary>
    PortfolioFileLoadResult Load(string path, Version runningVersion);
}

/// <summary>
/// The positions read from a portfolio file, and whether the file had to be migrated from the
/// legacy schema.
/// </summary>
public sealed class PortfolioFileLoadResult
{
    public PortfolioFileLoadResult(IEnumerable<Position> positions, bool migratedLegacySchema)
    {
        Positions = positions;
        MigratedLegacySchema = migratedLegacySchema;
    }

    public IEnumerable<Position> Positions { get; }

    public bool MigratedLegacySchema { get; }
}
