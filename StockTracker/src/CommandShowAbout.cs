/*
 * Shows the About dialog modally, owned by the main window.
 */
using System.Net.Http;
using System.Windows;
using System.Diagnostics;

namespace StockTracker;
public class CommandShowAbout : CommandBase
{
	public CommandShowAbout(DataModel model ) : base(model) { }

	public override bool CanExecute(object? parameter)
	{
		return true;
	}

	public override void Execute(object? parameter)
	{
		// The window is created on the calling thread; only ShowDialog goes through DoOnUIThread.
		var vm = new AboutWindowViewModel(Model);
		var aboutwin = new AboutWindow(vm);
		aboutwin.Owner = Application.Current.MainWindow;
		Utils.DoOnUIThread(() => {
			Trace.WriteLine("Show About");
			aboutwin.ShowDialog();
		});
	}
}
