/*
 * Dialog that shows the view model's share details and copies the URLs, token or pairing payload
 * to the clipboard through its buttons.
 */
using System.Windows;

namespace StockTracker;

public partial class PortfolioShareWindow : Window
{
    private readonly PortfolioShareWindowViewModel _viewModel;

    public PortfolioShareWindow(PortfolioShareWindowViewModel viewModel)
    {
        InitializeComponent();
        // Called in the constructor rather than in SourceInitialized.
        NativeWindowTheme.UseDarkTitleBar(this);
        _viewModel = viewModel;
        DataContext = _viewModel;
    }

    private void CopyUrl_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(_viewModel.ShareUrl);

    private void CopyToken_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(_viewModel.Token);

    private void CopyPayload_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(_viewModel.PairingPayload);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
