/*
 * Starts a market price refresh on the UI thread, or shows the free-mode limit window when the
 * model does not allow fetching.
 */
using System.Windows;

namespace StockTracker;
public class CommandFetchPrices : CommandBase
{
	public CommandFetchPrices(DataModel model ) : base(model) { }

	public override bool CanExecute(object? parameter)
	{
		return Model.CanFetchMarketData;
    }

    public override void Execute(object? parameter)
    {
        Utils.DoOnUIThread(() => {
            // Checked again so that a direct call still explains why nothing is fetched.
            if (!Model.CanFetchMarketData)
            {
                FreeModeLimitWindow.ShowFor(Model);
                return;
            }
            Model.ClearMessage();
            Model.UpdatePrices();
        });
    }
}
