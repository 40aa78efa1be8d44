/*
 * Exposes the data model's sharing details for binding and renders the pairing payload as a QR
 * code image. The image is built once at construction, so it does not follow later changes to the
 * payload.
 */
using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace StockTracker;

public class PortfolioShareWindowViewModel
{
    private readonly DataModel _model;

    public PortfolioShareWindowViewModel(DataModel model)
    {
        _model = model;
        PairingQrCode = CreateQrCodeImage(PairingPayload);
    }

    /// <summary>
    /// Multiple share URLs are joined with line breaks so they display and copy as one block.
    /// </summary>
    public string ShareUrl => string.Join(Environment.NewLine, _model.PortfolioShareUrls);

    public string Token => _model.PortfolioShareToken;

    public string PairingPayload => _model.PortfolioPairingPayload;

    public BitmapImage PairingQrCode { get; }

    private static BitmapImage CreateQrCodeImage(string payload)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        using var byteCode = new PngByteQRCode(data);
        // Uses error correction level M and 12 pixels per module, with the quiet-zone border
        // included so scanners can find the code.
        var png = byteCode.GetGraphic(pixelsPerModule: 12, drawQuietZones: true);

        var image = new BitmapImage();
        using var stream = new MemoryStream(png);
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, which lets the using statement dispose the
        // stream when the method returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // created it.
        image.Freeze();
        return image;
    }
}
