/*
 * Themed message box with static Show and Confirm helpers. They move onto the application
 * dispatcher and build a window whose indicator colour and icon follow the message type and whose
 * buttons follow the MessageBoxButton choice. They then show it modally and return the stored
 * result. The button mapping chosen in the constructor fixes which MessageBoxResult each click
 * records. Optional custom labels only replace the button text afterwards and do not change those
 * results.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace StockTracker
{
	public partial class AppMessageWindow : Window
	{
		/// <summary>
		/// Results recorded by the primary and secondary buttons, fixed by ConfigureButtons during
		/// construction.
		/// </summary>
		private readonly MessageBoxResult primaryResult;
		private readonly MessageBoxResult secondaryResult;
		/// <summary>
		/// Stays at its default, MessageBoxResult.None, if the window is closed without a button
		/// click, for example from the title bar.
		/// </summary>
		private MessageBoxResult result;

		private AppMessageWindow(
			Window owner,
			string title,
			string header,
			string message,
			AppMessageType messageType,
			MessageBoxButton buttons)
		{
			InitializeComponent();
			NativeWindowTheme.UseDarkTitleBar(this);
			Title = title;
			HeaderText.Text = header;
			MessageText.Text = message;
			// A hidden owner is ignored and the dialog centres on the screen instead.
			if (owner != null && owner.IsVisible)
			{
				Owner = owner;
				WindowStartupLocation = WindowStartupLocation.CenterOwner;
			}
			else
			{
				WindowStartupLocation = WindowStartupLocation.CenterScreen;
			}

			ConfigureMessageType(messageType);
			(primaryResult, secondaryResult) = ConfigureButtons(buttons);
		}

		public static void ShowInformation(Window owner, string title, string header, string message)
		{
			Show(owner, title, header, message, AppMessageType.Information, MessageBoxButton.OK);
		}

		public static void ShowInformation(string title, string header, string message)
		{
			ShowInformation(null, title, header, message);
		}

		public static void ShowError(Window owner, string title, string header, string message)
		{
			Show(owner, title, header, message, AppMessageType.Error, MessageBoxButton.OK);
		}

		public static void ShowError(string title, string header, string message)
		{
			ShowError(null, title, header, message);
		}

		public static MessageBoxResult Confirm(Window owner, string title, string header, string message, MessageBoxButton buttons)
		{
			return Show(owner, title, header, message, AppMessageType.Question, buttons);
		}

		public static MessageBoxResult Confirm(
			Window owner,
			string title,
			string header,
			string message,
			MessageBoxButton buttons,
			string primaryButtonText,
			string secondaryButtonText)
		{
			return Show(owner, title, header, message, AppMessageType.Question, buttons, primaryButtonText, secondaryButtonText);
		}

		private static MessageBoxResult Show(
			Window owner,
			string title,
			string header,
			string message,
			AppMessageType messageType,
			MessageBoxButton buttons,
			string primaryButtonText = null,
			string secondaryButtonText = null)
		{
			Dispatcher dispatcher = Application.Current?.Dispatcher;
			// Off the UI thread, the whole dialog is created and shown synchronously on the
			// dispatcher thread, and the caller blocks until the result comes back. With no
			// application running, it runs on the current thread.
			if (dispatcher != null && !dispatcher.CheckAccess())
			{
				return dispatcher.Invoke(() => ShowCore(
					owner,
					title,
					header,
					message,
					messageType,
					buttons,
					primaryButtonText,
					secondaryButtonText));
			}

			return ShowCore(owner, title, header, message, messageType, buttons, primaryButtonText, secondaryButtonText);
		}

		private static MessageBoxResult ShowCore(
			Window owner,
			string title,
			string header,
			string message,
			AppMessageType messageType,
			MessageBoxButton buttons,
			string primaryButtonText = null,
			string secondaryButtonText = null)
		{
			// Without an explicit owner the main window is tried; the constructor still drops it
			// if it is hidden.
			Window ownerWindow = owner ?? Application.Current?.MainWindow;
			AppMessageWindow window = new AppMessageWindow(ownerWindow, title, header, message, messageType, buttons);
			// Custom labels are applied after ConfigureButtons and override its default texts. A
			// secondary label does not make a collapsed secondary button visible.
			if (primaryButtonText != null)
			{
				window.PrimaryButton.Content = primaryButtonText;
			}

			if (secondaryButtonText != null)
			{
				window.SecondaryButton.Content = secondaryButtonText;
			}

			window.ShowDialog();
			return window.result;
		}

		/// <summary>
		/// Information and any other value share the accent brush and the i icon. FindResource
		/// throws if a named brush is not defined.
		/// </summary>
		private void ConfigureMessageType(AppMessageType messageType)
		{
			switch (messageType)
			{
				case AppMessageType.Error:
					MessageIndicator.Background = (Brush)FindResource("NegativeBrush");
					MessageIcon.Text = "!";
					break;
				case AppMessageType.Question:
					MessageIndicator.Background = (Brush)FindResource("AccentBrush");
					MessageIcon.Text = "?";
					break;
				default:
					MessageIndicator.Background = (Brush)FindResource("AccentBrush");
					MessageIcon.Text = "i";
					break;
			}
		}

		private (MessageBoxResult Primary, MessageBoxResult Secondary) ConfigureButtons(MessageBoxButton buttons)
		{
			switch (buttons)
			{
				case MessageBoxButton.OKCancel:
					PrimaryButton.Content = "OK";
					SecondaryButton.Content = "Cancel";
					return (MessageBoxResult.OK, MessageBoxResult.Cancel);
				case MessageBoxButton.YesNo:
					PrimaryButton.Content = "Yes";
					SecondaryButton.Content = "No";
					return (MessageBoxResult.Yes, MessageBoxResult.No);
				// OK and any other value, including YesNoCancel, show only the primary button, so
				// the secondary result is None.
				default:
					PrimaryButton.Content = "OK";
					SecondaryButton.Visibility = Visibility.Collapsed;
					return (MessageBoxResult.OK, MessageBoxResult.None);
			}
		}

		private void Primary_Click(object sender, RoutedEventArgs e)
		{
			result = primaryResult;
			// Setting DialogResult closes the dialog and ends ShowDialog. Callers read result
			// rather than the true or false value.
			DialogResult = true;
		}

		private void Secondary_Click(object sender, RoutedEventArgs e)
		{
			result = secondaryResult;
			DialogResult = false;
		}
	}
}
