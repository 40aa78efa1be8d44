using System.Windows;

namespace StockTracker.Updater;

/// <summary>
/// Asks whether to keep waiting for StockTracker to close before installing.
/// </summary>
public partial class StockTrackerCloseWaitWindow : Window
{
    /// <summary>
    /// Initializes a new instance of the <see cref="StockTrackerCloseWaitWindow"/> class.
    /// </summary>
    public StockTrackerCloseWaitWindow()
    {
        InitializeComponent();
        UpdaterWindowTitle.Apply(this);
        NativeWindowTheme.UseDarkTitleBar(this);
    }

    /// <summary>
    /// Gets a value indicating whether the user chose to keep waiting.
    /// </summary>
    public bool ShouldKeepWaiting { get; private set; }

    private void KeepWaiting_Click(object sender, RoutedEventArgs e)
    {
        this.ShouldKeepWaiting = true;
        this.DialogResult = true;
    }
}
