using System.Windows;

namespace StockTracker;

/// <summary>
/// Tells why an action stopped at the free-mode position limit and offers the store page or the
/// licence window.
/// </summary>
public partial class FreeModeLimitWindow : Window
{
    private FreeModeLimitWindow(DataModel model)
    {
        InitializeComponent();
        LimitText.Text = $"Free mode allows up to {LicenseLimits.FreePositionLimit} positions.";
        // Over the limit, market data is what stopped; otherwise another position would pass it.
        ReasonText.Text = model.IsFreeModeOverPositionLimit
            ? $"This portfolio has {model.Positions.Count} positions, so market data fetching is disabled. Remove positions or activate a license for unlimited positions."
            : "Adding another position would go past this limit. Activate a license for unlimited positions.";
    }

    /// <summary>
    /// Shows the window modally over the main window. Enter License closes it and opens the
    /// licence window in its place.
    /// </summary>
    public static void ShowFor(DataModel model)
    {
        var window = new FreeModeLimitWindow(model) { Owner = Application.Current?.MainWindow };
        if (window.ShowDialog() == true)
        {
            new LicenseWindow(new LicenseWindowViewModel(model)) { Owner = window.Owner }.ShowDialog();
        }
    }

    private void Window_SourceInitialized(object sender, EventArgs e)
    {
        NativeWindowTheme.UseDarkTitleBar(this);
    }

    private void OpenStore_Click(object sender, RoutedEventArgs e)
    {
        CommandOpenUrl.Open(DataModel.StorePageUrl);
    }

    private void EnterLicense_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
