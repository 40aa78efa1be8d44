/*
 * Opens the import-portfolio dialog for the model when positions may be modified. After an
 * accepted import it shows the free-mode limit window if the model is now over its position limit.
 * Failures while opening the dialog are logged and shown as an error.
 */
using System.Diagnostics;
using System.Windows;

namespace StockTracker;
public class CommandImportPositions : CommandBase
{
	public CommandImportPositions(DataModel model ) : base(model) { }

	public override bool CanExecute(object? parameter)
	{
		return Model.CanModifyPositions;
	}

	public override void Execute(object? parameter)
	{
		// Checked again because Execute can be called without CanExecute.
		if (!Model.CanModifyPositions)
		{
			return;
		}

		Utils.DoOnUIThread(() => {
			try
			{
				var vm = new ImportPortfolioWindowViewModel(Model);
				var win = new ImportPortfolioWindow(vm) { Owner = Application.Current.MainWindow };
				if (win.ShowDialog().GetValueOrDefault())
				{
					if (Model.IsFreeModeOverPositionLimit)
					{
						FreeModeLimitWindow.ShowFor(Model);
					}
				}
			}
			catch(Exception ex)
			{
				Model.LogMessage("Failed showing import positions window.");
				Model.LogMessage(ex.Message);
				Trace.WriteLine(ex);
				AppMessageWindow.ShowError("Import Positions", "Import positions could not be opened.", ex.Message);
			}
		});
	}
}
