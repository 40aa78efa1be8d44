/*
 * Modal window showing the Android companion app link and its QR code from the view model. The
 * copy button puts the URL on the clipboard, and the close button closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace StockTracker
{
	public partial class AndroidCompanionAppWindow : Window
	{
		private readonly AndroidCompanionAppWindowViewModel _viewModel;

		public AndroidCompanionAppWindow(AndroidCompanionAppWindowViewModel viewModel)
		{
			InitializeComponent();
			NativeWindowTheme.UseDarkTitleBar(this);
			_viewModel = viewModel;
			DataContext = _viewModel;
		}

		private void CopyLink_Click(object sender, RoutedEventArgs e)
		{
			Clipboard.SetText(_viewModel.AndroidAppUrl);
		}

		private void Close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
