/*
 * Shows how to pair with a running credential-sharing service. The view model reads the share
 * URLs, token and pairing payload from the service on each access. It renders the payload as a QR
 * code bitmap only once, when it is constructed. The copy buttons put the matching text on the
 * clipboard.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using QRCoder;

namespace StockTracker;

public partial class ProviderCredentialShareWindow : Window
{
    private readonly ProviderCredentialShareWindowViewModel _viewModel;

    public ProviderCredentialShareWindow(ProviderCredentialShareWindowViewModel viewModel)
    {
        InitializeComponent();
        NativeWindowTheme.UseDarkTitleBar(this);
        _viewModel = viewModel;
        DataContext = _viewModel;
    }

    private void CopyUrl_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(_viewModel.ShareUrl);
    }

    private void CopyToken_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(_viewModel.Token);
    }

    private void CopyPayload_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(_viewModel.PairingPayload);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

public sealed class ProviderCredentialShareWindowViewModel
{
    private readonly ProviderCredentialSharingService _sharingService;

    internal ProviderCredentialShareWindowViewModel(ProviderCredentialSharingService sharingService)
    {
        _sharingService = sharingService;
        // The QR code is drawn from the payload as it stands at construction, while the text
        // properties below are re-read from the service on each get.
        PairingQrCode = CreateQrCodeImage(PairingPayload);
    }

    /// <summary>
    /// Each address URL goes on its own line, so the copied text and the displayed text list one
    /// URL per line.
    /// </summary>
    public string ShareUrl => string.Join(Environment.NewLine, _sharingService.ShareUrls);

    public string Token => _sharingService.Token;

    public string PairingPayload => _sharingService.PairingPayload;

    public BitmapImage PairingQrCode { get; }

    private static BitmapImage CreateQrCodeImage(string payload)
    {
        using var generator = new QRCodeGenerator();
        // Error-correction level M lets the code still scan when part of it is damaged, at the
        // cost of a denser symbol than level L.
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        using var qrCode = new PngByteQRCode(data);
        var bytes = qrCode.GetGraphic(pixelsPerModule: 12);
        var image = new BitmapImage();
        using var stream = new MemoryStream(bytes);
        image.BeginInit();
        // With OnLoad the whole stream is decoded during EndInit, so the MemoryStream can be
        // disposed when this method returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap read-only, so WPF can share it across threads.
        image.Freeze();
        return image;
    }
}
