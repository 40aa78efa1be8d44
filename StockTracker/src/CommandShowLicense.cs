/*
 * Shows the license dialog modally, owned by the main window.
 */
using System.Net.Http;
using System.Windows;
using System.Diagnostics;

namespace StockTracker;
public class CommandShowLicense : CommandBase
{
	public CommandShowLicense(DataModel model ) : base(model) { }

	public override void Execute(object? parameter)
	{
		var vm = new LicenseWindowViewModel(Model);
		var win = new LicenseWindow(vm);
		win.Owner = Application.Current.MainWindow;
		// This command runs on the caller's thread; it does not use DoOnUIThread as most of the
		// others do.
		Trace.WriteLine("Show License");
		win.ShowDialog();
	}
}
