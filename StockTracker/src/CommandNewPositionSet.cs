/*
 * Asks the model for a new position set on the UI thread, but only when positions may be modified.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace StockTracker;
public class CommandNewPositionSet : CommandBase
{
	public CommandNewPositionSet(DataModel model ) : base(model) { }

	public override bool CanExecute(object? parameter)
	{
		return Model.CanModifyPositions;
    }

    public override void Execute(object? parameter)
    {
        Trace.WriteLine("Load Positions");
        // Checked again here because Execute can be invoked without CanExecute.
        if (!Model.CanModifyPositions)
        {
            return;
        }
        Utils.DoOnUIThread(() => {
            Model.NewPositionSet();
        });
    }
}
