using System.Windows;

namespace StockTracker.Updater;

/// <summary>
/// Asks whether to install a downloaded and validated installer.
/// </summary>
public partial class InstallPromptWindow : Window
{
    /// <summary>
    /// Initializes a new instance of the <see cref="InstallPromptWindow"/> class.
    /// </summary>
    /// <param name="version">The downloaded StockTracker version.</param>
    public InstallPromptWindow(Version version)
    {
        InitializeComponent();
        UpdaterWindowTitle.Apply(this);
        NativeWindowTheme.UseDarkTitleBar(this);
        this.DetailsText.Text = $"Version {version} has been downloaded and validated. Install it now? StockTracker will be asked to close first.";
    }

    /// <summary>
    /// Gets a value indicating whether the user chose to install.
    /// </summary>
    public bool ShouldInstall { get; private set; }

    private void Install_Click(object sender, RoutedEventArgs e)
    {
        this.ShouldInstall = true;
        this.DialogResult = true;
    }
}
