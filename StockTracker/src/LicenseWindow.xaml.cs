using System.Diagnostics;
using System.Windows;

namespace StockTracker;

public partial class LicenseWindow : Window
{
    private readonly LicenseWindowViewModel _viewModel;

    public LicenseWindow(LicenseWindowViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // The view model listens to the model, so it is released however the window is closed.
        Closed += (_, _) => _viewModel.Dispose();
    }

    private void Window_SourceInitialized(object sender, EventArgs e)
    {
        NativeWindowTheme.UseDarkTitleBar(this);
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        await RunLicenseAction(_viewModel.ActivateAsync);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await RunLicenseAction(_viewModel.RefreshAsync);
    }

    /// <summary>
    /// A failed call leaves the licence state as it was and is shown, not thrown.
    /// </summary>
    private async Task RunLicenseAction(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
            AppMessageWindow.ShowError(this, "License", "The license could not be checked.", ex.Message);
        }
    }
}
