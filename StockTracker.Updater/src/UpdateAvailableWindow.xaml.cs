using System.Windows;
using System.Windows.Controls;

namespace StockTracker.Updater;

/// <summary>
/// Prompts the user to download a hosted update or install a validated installer.
/// </summary>
public partial class UpdateAvailableWindow : Window
{
    /// <summary>
    /// Chosen once at construction, so the primary button and its resulting choice always agree
    /// with the text the user saw.
    /// </summary>
    private readonly bool installerAlreadyDownloaded;

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateAvailableWindow"/> class.
    /// </summary>
    /// <param name="installedVersion">The installed StockTracker version.</param>
    /// <param name="availableVersion">The available StockTracker version.</param>
    /// <param name="installerAlreadyDownloaded">Whether a validated installer is already cached locally.</param>
    public UpdateAvailableWindow(Version installedVersion, Version availableVersion, bool installerAlreadyDownloaded)
    {
        InitializeComponent();
        UpdaterWindowTitle.Apply(this);
        this.installerAlreadyDownloaded = installerAlreadyDownloaded;
        NativeWindowTheme.UseDarkTitleBar(this);
        // The cached case hides the changes link and warns that StockTracker will be asked to
        // close, because installing follows directly without a second prompt.
        this.DetailsText.Text = installerAlreadyDownloaded
            ? $"You are running {installedVersion}. Version {availableVersion} has already been downloaded and validated. Install it now? StockTracker will be asked to close first."
            : $"You are running {installedVersion}. Version {availableVersion} is available.";
        this.PrimaryButton.Content = installerAlreadyDownloaded ? "Install" : "Download";
        this.ViewChangesText.Visibility = installerAlreadyDownloaded ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Gets the user's update choice after the window closes.
    /// </summary>
    public UpdateAvailableChoice Choice { get; private set; } = UpdateAvailableChoice.Cancel;

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        // One button serves both modes; which choice it records depends only on whether a
        // validated installer was already cached.
        Choice = installerAlreadyDownloaded
            ? UpdateAvailableChoice.InstallCachedInstaller
            : UpdateAvailableChoice.Download;
        // Setting DialogResult closes the modal window and makes ShowDialog return true; closing
        // any other way leaves Choice at Cancel.
        DialogResult = true;
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        Choice = UpdateAvailableChoice.SkipThisVersion;
        // Skip also returns true, so the caller must check Choice rather than treat a true result
        // as consent to download.
        DialogResult = true;
    }

    /// <summary>
    /// Opens the hosted StockTracker version changes log.
    /// </summary>
    private async void ViewChanges_Click(object sender, RoutedEventArgs e)
    {
        // Awaited inside an async void handler; OpenAsync catches its own failures, so nothing
        // escapes to the dispatcher from here.
        await VersionChangesViewer.OpenAsync();
    }
}

/// <summary>
/// Represents the user's choice from the update-available prompt.
/// </summary>
public enum UpdateAvailableChoice
{
    /// <summary>
    /// The user closed the prompt without choosing an action.
    /// </summary>
    Cancel,

    /// <summary>
    /// The user chose to download and validate the available update.
    /// </summary>
    Download,

    /// <summary>
    /// The user chose to install the already cached validated installer.
    /// </summary>
    InstallCachedInstaller,

    /// <summary>
    /// The user chose to skip the available version.
    /// </summary>
    SkipThisVersion
}
