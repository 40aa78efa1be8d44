using System.Windows;
using System.Windows.Controls;

namespace StockTracker.Updater;

/// <summary>
/// Presents simple two-tone information or error messages.
/// </summary>
public partial class UpdaterMessageWindow : Window
{
    /// <summary>
    /// Initializes a new instance of the <see cref="UpdaterMessageWindow"/> class.
    /// </summary>
    private UpdaterMessageWindow(string header, string message, UpdaterMessageType messageType)
    {
        InitializeComponent();
        UpdaterWindowTitle.Apply(this);
        NativeWindowTheme.UseDarkTitleBar(this);
        this.HeaderText.Text = header;
        this.MessageText.Text = message;

        if (messageType == UpdaterMessageType.Error)
        {
            // NegativeBrush must be resolvable from this window's resources or application
            // resources, or FindResource throws.
            this.MessageIndicator.Background = (System.Windows.Media.Brush)this.FindResource("NegativeBrush");
            this.MessageIcon.Text = "!";
        }
    }

    /// <summary>
    /// Shows a modal informational message.
    /// </summary>
    public static void ShowInformation(string header, string message)
    {
        Show(header, message, UpdaterMessageType.Information);
    }

    /// <summary>
    /// Shows a modal error message.
    /// </summary>
    public static void ShowError(string header, string message)
    {
        Show(header, message, UpdaterMessageType.Error);
    }

    private static void Show(string header, string message, UpdaterMessageType messageType)
    {
        var window = new UpdaterMessageWindow(header, message, messageType);
        // Modal and blocks until OK is pressed or the window closes; the result is not reported to
        // the caller.
        window.ShowDialog();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = true;
    }
}

/// <summary>
/// Identifies the icon style for a StockTracker Updater message.
/// </summary>
internal enum UpdaterMessageType
{
    /// <summary>
    /// Presents information or a success message with a check icon.
    /// </summary>
    Information,

    /// <summary>
    /// Presents an error message with a warning icon.
    /// </summary>
    Error
}
