using System.Windows;

namespace StockTracker.Updater;

/// <summary>
/// Offers the hosted version as a fresh install when no installed StockTracker was found.
/// </summary>
public partial class NoInstalledVersionWindow : Window
{
    private readonly bool installerAlreadyDownloaded;

    /// <summary>
    /// Initializes a new instance of the <see cref="NoInstalledVersionWindow"/> class.
    /// </summary>
    /// <param name="availableVersion">The available StockTracker version.</param>
    /// <param name="installerAlreadyDownloaded">Whether a validated installer is already cached locally.</param>
    public NoInstalledVersionWindow(Version availableVersion, bool installerAlreadyDownloaded)
    {
        InitializeComponent();
        UpdaterWindowTitle.Apply(this);
        this.installerAlreadyDownloaded = installerAlreadyDownloaded;
        NativeWindowTheme.UseDarkTitleBar(this);
        this.DetailsText.Text = installerAlreadyDownloaded
            ? $"No installed StockTracker version was found. Version {availableVersion} has already been downloaded and validated. Install it now? StockTracker will be asked to close first."
            : $"No installed StockTracker version was found. Version {availableVersion} is available. Download it?";
        this.PrimaryButton.Content = installerAlreadyDownloaded ? "Install" : "Download";
    }

    /// <summary>
    /// Gets a value indicating whether the user chose to download the available version.
    /// </summary>
    public bool ShouldDownload { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the user chose to install the cached installer.
    /// </summary>
    public bool ShouldInstallCachedInstaller { get; private set; }

    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        this.ShouldInstallCachedInstaller = this.installerAlreadyDownloaded;
        this.ShouldDownload = !this.installerAlreadyDownloaded;
        this.DialogResult = true;
    }
}
