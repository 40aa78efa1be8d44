/*
 * Code-behind for the provider settings dialog. The save, check and clear buttons forward to async
 * view-model actions through RunCredentialAction. That method traces any exception and shows it as
 * an error message, so nothing escapes an async void handler. The clear actions ask for
 * confirmation first. Sharing starts a sharing service, shows the pairing dialog modally, and
 * disposes the service when the dialog closes. The view model is disposed when this window closes.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using StockTracker.Core.Crypto;

namespace StockTracker;

public partial class ProviderSettingsWindow : Window
{
    private readonly ProviderSettingsWindowViewModel _viewModel;

    public ProviderSettingsWindow(ProviderSettingsWindowViewModel viewModel)
    {
        InitializeComponent();
        NativeWindowTheme.UseDarkTitleBar(this);
        _viewModel = viewModel;
        DataContext = viewModel;
        // The view model is disposed from Closed, so it lives exactly as long as the window.
        Closed += ProviderSettingsWindow_Closed;
    }

    private void ProviderSettingsWindow_Closed(object? sender, EventArgs e)
    {
        _viewModel.Dispose();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// PasswordBox.Password cannot be data-bound, so each change is copied into the field view
    /// model stored in the box's Tag. Boxes without such a Tag are ignored.
    /// </summary>
    private void CredentialPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox passwordBox && passwordBox.Tag is ProviderCredentialFieldViewModel field)
        {
            field.Value = passwordBox.Password;
        }
    }

    private async void SaveStockCredentials_Click(object sender, RoutedEventArgs e)
    {
        await RunCredentialAction(_viewModel.SaveStockCredentialsAsync);
    }

    private async void CheckStockCredentials_Click(object sender, RoutedEventArgs e)
    {
        await RunCredentialAction(_viewModel.CheckStockCredentialsAsync);
    }

    private async void ClearStockCredentials_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmClearCredentials())
        {
            return;
        }

        await RunCredentialAction(_viewModel.ClearStockCredentialsAsync);
    }

    private async void ShareStockCredentials_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The using ends after ShowDialog returns, so the sharing service is disposed and its
            // server shut down once the pairing dialog closes or any step throws.
            using var sharingService = await _viewModel.StartStockCredentialSharingAsync();
            var window = new ProviderCredentialShareWindow(new ProviderCredentialShareWindowViewModel(sharingService))
            {
                Owner = this
            };
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            // This catch covers failures both in starting the service and in showing the dialog,
            // so the async void handler never throws.
            Trace.WriteLine(ex);
            AppMessageWindow.ShowError(this, "Share Provider Credentials", "Provider credentials could not be shared.", ex.Message);
        }
    }

    private async void SaveCryptoCredentials_Click(object sender, RoutedEventArgs e)
    {
        await RunCredentialAction(_viewModel.SaveCryptoCredentialsAsync);
    }

    private async void CheckCryptoCredentials_Click(object sender, RoutedEventArgs e)
    {
        await RunCredentialAction(_viewModel.CheckCryptoCredentialsAsync);
    }

    private async void ClearCryptoCredentials_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmClearCredentials())
        {
            return;
        }

        await RunCredentialAction(_viewModel.ClearCryptoCredentialsAsync);
    }

    private void OpenStockProviderDocs_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl(_viewModel.StockCredentials.DocumentationUrl);
    }

    private void OpenCryptoProviderDocs_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl(_viewModel.CryptoCredentials.DocumentationUrl);
    }

    private bool ConfirmClearCredentials()
    {
        return AppMessageWindow.Confirm(
            this,
            "Provider Credentials",
            "Clear saved credentials?",
            "Clear saved credentials for this provider?",
            MessageBoxButton.YesNo) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// A blank or whitespace URL does nothing.
    /// </summary>
    private static void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        // UseShellExecute must be true for .NET to open a URL in the default browser rather than
        // trying to run it as an executable.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// The action is awaited as a Task, so its exceptions land in this catch. Callers get the same
    /// trace and error dialog for save, check and clear.
    /// </summary>
    private async Task RunCredentialAction(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
            AppMessageWindow.ShowError(
                this,
                "Provider Credentials",
                "Provider credential action failed.",
                ex.Message);
        }
    }
}
