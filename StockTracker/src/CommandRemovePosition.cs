/*
 * Removes the position resolved from the parameter and clears the main view's selection.
 */
using System.Windows;

namespace StockTracker;
public class CommandRemovePosition : CommandBase
{
    public CommandRemovePosition(DataModel model ) : base(model) { }

    public override bool CanExecute(object? parameter)
    {
        if (GetPosition(parameter) == null)
        {
            return false;
        }
        return Model.CanModifyPositions;
    }

    public override void Execute(object? parameter)
    {
        // Both values are resolved before the UI-thread call, so the lambda works on what this
        // call received.
        var vm = GetMainWindowViewModel(parameter);
        var pos = GetPosition(parameter);
        if (pos == null || !Model.CanModifyPositions)
        {
            return;
        }
        Utils.DoOnUIThread(() => {
            // Checked again inside the UI-thread action, in case the flag changed before the
            // action runs.
            if (!Model.CanModifyPositions)
            {
                return;
            }
            System.Diagnostics.Trace.WriteLine("Remove Position: " + pos.Symbol);
            Model.RemovePosition(pos);
            if (vm != null)
            {
                vm.SelectedPosition = null;
            }
        });
    }
}
