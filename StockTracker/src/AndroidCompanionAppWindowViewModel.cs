/*
 * Supplies the companion window's URL, an open-URL command and a QR code of that URL. The QR code
 * is rendered once, in the constructor, as a frozen PNG bitmap.
 */
using System.IO;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using QRCoder;

namespace StockTracker
{
	public sealed class AndroidCompanionAppWindowViewModel
	{
		private readonly string androidAppUrl;

		public AndroidCompanionAppWindowViewModel(string androidAppUrl = null)
		{
			// A null, empty or whitespace argument falls back to the DataModel default URL, so the
			// QR code is never built from a blank caller value.
			this.androidAppUrl = string.IsNullOrWhiteSpace(androidAppUrl)
				? DataModel.AndroidCompanionAppUrl
				: androidAppUrl;
			OpenUrlCommand = new CommandOpenUrl();
			AndroidAppQrCode = CreateQrCodeImage(AndroidAppUrl);
		}

		public string AndroidAppUrl => androidAppUrl;
		public BitmapImage AndroidAppQrCode { get; }
		public ICommand OpenUrlCommand { get; }

		private static BitmapImage CreateQrCodeImage(string payload)
		{
			using (QRCodeGenerator generator = new QRCodeGenerator())
			using (QRCodeData data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M))
			using (PngByteQRCode qrCode = new PngByteQRCode(data))
			{
				// Each QR module is drawn 12 pixels wide, with a quiet-zone border.
				byte[] pngBytes = qrCode.GetGraphic(12, true);
				BitmapImage image = new BitmapImage();
				using (MemoryStream stream = new MemoryStream(pngBytes))
				{
					image.BeginInit();
					// OnLoad decodes the PNG during EndInit, so the image stays valid after the
					// using block disposes the stream. Freeze makes it read-only and usable across
					// threads.
					image.CacheOption = BitmapCacheOption.OnLoad;
					image.StreamSource = stream;
					image.EndInit();
					image.Freeze();
				}

				return image;
			}
		}
	}
}
