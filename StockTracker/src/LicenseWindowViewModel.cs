using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace StockTracker;

/// <summary>
/// Shows the model's licence state and passes a key to the licence service. Only the model sets
/// the licence state, from what the service returns. Dispose must be called to detach it from the
/// model.
/// </summary>
public class LicenseWindowViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly DataModel _model;
    private string _licenseKey = string.Empty;
    private string _statusMessage = string.Empty;
    private bool _isIdle = true;

    public LicenseWindowViewModel(DataModel model)
    {
        _model = model;
        _model.PropertyChanged += Model_PropertyChanged;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public string LicenseStatusText => _model.LicenseStatusText;

    public string LicenseKey
    {
        get => _licenseKey;
        set
        {
            _licenseKey = value ?? string.Empty;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The message of the last activation or refresh.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            _statusMessage = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// False while a call to the licence service runs; the buttons are disabled meanwhile.
    /// </summary>
    public bool IsIdle
    {
        get => _isIdle;
        private set
        {
            _isIdle = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// An empty key is refused here, before any call to the licence service.
    /// </summary>
    public async Task ActivateAsync()
    {
        if (string.IsNullOrWhiteSpace(LicenseKey))
        {
            StatusMessage = "Enter a license key.";
            return;
        }

        string licenseKey = LicenseKey.Trim();
        await RunAsync(async () => (await _model.ActivateLicenseAsync(licenseKey)).Message);
    }

    public Task RefreshAsync() => RunAsync(_model.RefreshLicenseStatusAsync);

    private async Task RunAsync(Func<Task<string>> action)
    {
        IsIdle = false;
        try
        {
            StatusMessage = await action();
        }
        finally
        {
            IsIdle = true;
        }
    }

    private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DataModel.LicenseStatusText))
        {
            OnPropertyChanged(nameof(LicenseStatusText));
        }
    }

    private void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public void Dispose()
    {
        _model.PropertyChanged -= Model_PropertyChanged;
    }
}
