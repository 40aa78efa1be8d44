/*
 * Toggles portfolio sharing. If sharing is on, it is stopped; otherwise sharing starts and the
 * share window is shown modally.
 */
using System.Diagnostics;
using System.Windows;

namespace StockTracker;

public class CommandSharePortfolio : CommandBase
{
	public CommandSharePortfolio(DataModel model) : base(model) { }

	public override void Execute(object? parameter)
	{
		Utils.DoOnUIThread(() => {
			if (Model.IsPortfolioSharingEnabled)
			{
				Model.StopPortfolioSharing();
				return;
			}

			Model.StartPortfolioSharing();
			// Starting can leave sharing off, and in that case no window is shown.
			if (!Model.IsPortfolioSharingEnabled)
            {
                return;
            }

            try
			{
				var vm = new PortfolioShareWindowViewModel(Model);
				var win = new PortfolioShareWindow(vm) { Owner = Application.Current.MainWindow };
				win.ShowDialog();
			}
			catch(Exception ex)
			{
				Model.LogMessage("Failed showing portfolio sharing window.");
				Model.LogMessage(ex.Message);
				Trace.WriteLine(ex);
				AppMessageWindow.ShowError("Share Portfolio", "Share portfolio could not be opened.", ex.Message);
			}
			finally
			{
				// Sharing lasts only while the dialog is open; closing it, or failing to open it,
				// stops sharing.
				Model.StopPortfolioSharing();
			}
        });
	}
}
