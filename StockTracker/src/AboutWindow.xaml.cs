/*
 * Shows the About dialog bound to a view model and disposes that view model when the window
 * closes. Its button opens the Android companion app dialog modally over itself, passing the view
 * model's app URL.
 */
using System;
using System.Windows;

namespace StockTracker
{
	public partial class AboutWindow : Window
	{
		private AboutWindowViewModel model;

		public AboutWindow(AboutWindowViewModel viewmodel)
		{
			InitializeComponent();
			NativeWindowTheme.UseDarkTitleBar(this);
			model = viewmodel;
			DataContext = model;
		}

		protected override void OnClosed(EventArgs e)
		{
			model.Dispose();
			base.OnClosed(e);
		}

		private void GetAndroidCompanionApp_Click(object sender, RoutedEventArgs e)
		{
			AndroidCompanionAppWindowViewModel viewModel = new AndroidCompanionAppWindowViewModel(model.AndroidCompanionAppUrl);
			AndroidCompanionAppWindow companionAppWindow = new AndroidCompanionAppWindow(viewModel)
			{
				Owner = this
			};
			companionAppWindow.ShowDialog();
		}
	}
}
