using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace StockTracker;

/// <summary>
/// Reads a portfolio export with the chosen format, shows what it found and applies it to the
/// model as a replace or a merge.
/// </summary>
public class ImportPortfolioWindowViewModel : INotifyPropertyChanged
{
    private readonly DataModel _model;
    private IPortfolioImporter _selectedImporter;
    private PortfolioImportMode _importMode = PortfolioImportMode.Merge;
    private PortfolioImportResult _importResult;
    private string _filePath = string.Empty;

    public ImportPortfolioWindowViewModel(DataModel model)
    {
        _model = model;
        _selectedImporter = Importers.FirstOrDefault();
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public IReadOnlyList<IPortfolioImporter> Importers => PortfolioImporterRegistry.Importers;

    /// <summary>
    /// Choosing another format drops what the previous one read.
    /// </summary>
    public IPortfolioImporter SelectedImporter
    {
        get => _selectedImporter;
        set
        {
            _selectedImporter = value;
            OnPropertyChanged();
            SetImportResult(null, string.Empty);
        }
    }

    public IReadOnlyList<PortfolioImportMode> ImportModes { get; } = Enum.GetValues<PortfolioImportMode>();

    public PortfolioImportMode ImportMode
    {
        get => _importMode;
        set
        {
            _importMode = value;
            OnPropertyChanged();
        }
    }

    public string FilePath => _filePath;

    public IReadOnlyList<Position> Positions => _importResult?.Positions ?? Array.Empty<Position>();

    public IReadOnlyList<string> Warnings => _importResult?.Warnings ?? Array.Empty<string>();

    public string SummaryText => _importResult == null
        ? "Choose a format and a file to import."
        : $"{Positions.Count} positions found, {_importResult.SkippedRows} rows skipped, {Warnings.Count} warnings.";

    public bool CanApply => Positions.Count > 0;

    /// <summary>
    /// Reads the file with the selected format. Importer errors are thrown on to the window, which
    /// shows them; what an earlier file found is dropped first, so a failed read leaves nothing to
    /// apply.
    /// </summary>
    public void Load(string filePath)
    {
        SetImportResult(null, filePath);
        SetImportResult(PortfolioImporterRegistry.Import(filePath, SelectedImporter), filePath);
    }

    /// <summary>
    /// Returns whether the model took any position.
    /// </summary>
    public bool Apply()
    {
        if (!CanApply)
        {
            return false;
        }

        return _model.ImportPositions(Positions, ImportMode, Path.GetFileName(_filePath)).Total > 0;
    }

    private void SetImportResult(PortfolioImportResult importResult, string filePath)
    {
        _importResult = importResult;
        _filePath = filePath;
        OnPropertyChanged(nameof(FilePath));
        OnPropertyChanged(nameof(Positions));
        OnPropertyChanged(nameof(Warnings));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(CanApply));
    }

    private void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
