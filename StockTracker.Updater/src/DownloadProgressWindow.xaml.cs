using System.ComponentModel;
using System.Windows;

namespace StockTracker.Updater;

/// <summary>
/// Shows installer download progress and lets the user cancel the download.
/// </summary>
public partial class DownloadProgressWindow : Window
{
    private const double BytesPerMegabyte = 1024 * 1024;

    /// <summary>
    /// The user cannot close the window while the download runs; closing asks for cancellation
    /// instead, and the caller closes it once the download has stopped.
    /// </summary>
    private bool closeAllowed;

    /// <summary>
    /// Initializes a new instance of the <see cref="DownloadProgressWindow"/> class.
    /// </summary>
    public DownloadProgressWindow()
    {
        InitializeComponent();
        UpdaterWindowTitle.Apply(this);
        NativeWindowTheme.UseDarkTitleBar(this);
    }

    /// <summary>
    /// Occurs when the user asks to cancel the download.
    /// </summary>
    public event EventHandler? CancelRequested;

    /// <summary>
    /// Shows the bytes received so far, as a percentage when the total size is known.
    /// </summary>
    public void UpdateProgress(DownloadProgressInfo progress)
    {
        double receivedMegabytes = progress.BytesReceived / BytesPerMegabyte;
        if (progress.TotalBytes is long totalBytes && totalBytes > 0)
        {
            this.DownloadProgress.IsIndeterminate = false;
            this.DownloadProgress.Value = 100.0 * progress.BytesReceived / totalBytes;
            this.ProgressText.Text = $"Downloaded {receivedMegabytes:0.0} of {totalBytes / BytesPerMegabyte:0.0} MB";
        }
        else
        {
            this.ProgressText.Text = $"Downloaded {receivedMegabytes:0.0} MB";
        }
    }

    /// <summary>
    /// Lets the window close once the download has finished, failed or been cancelled.
    /// </summary>
    public void AllowClose()
    {
        this.closeAllowed = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        this.RequestCancel();
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!this.closeAllowed)
        {
            e.Cancel = true;
            this.RequestCancel();
        }
    }

    private void RequestCancel()
    {
        this.CancelButton.IsEnabled = false;
        this.ProgressText.Text = "Cancelling download...";
        this.CancelRequested?.Invoke(this, EventArgs.Empty);
    }
}
