/*
 * Lets the user edit one position in a modal dialog and, if the dialog is accepted, writes the
 * result back to the model and refreshes the main grid. The position and the main view model both
 * come from the command parameter through CommandBase helpers.
 */
using System.Diagnostics;
using System.Windows;

namespace StockTracker
{
    public class CommandEditPosition : CommandBase
    {
        public CommandEditPosition(DataModel model) : base(model) { }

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
            Trace.WriteLine("Edit Position");
            // Execute checks the model flag again because a caller can invoke it without asking
            // CanExecute first.
            if (!Model.CanModifyPositions)
            {
                return;
            }

            var oldPos = GetPosition(parameter);
            if (oldPos == null)
            {
                return;
            }

            var vm = new EditPositionWindowViewModel(oldPos);
            var win = new EditPositionWindow(vm, Model) { Owner = Application.Current.MainWindow };
            // GetValueOrDefault treats a null dialog result as cancel, so the model is left
            // untouched.
            if (win.ShowDialog().GetValueOrDefault())
            {
                var newPos = vm.Position;
                Utils.DoOnUIThread(() => {
                    Model.UpdatePosition(oldPos, newPos);
                    var vm = GetMainWindowViewModel(parameter);
                    if (vm == null)
                    {
                        // Falls back to the main window's DataContext when the parameter carries
                        // no main view model.
                        vm = Application.Current?.MainWindow?.DataContext as MainWindowViewModel;
                    }
                    if (vm != null)
                    {
                        vm.PositionsView?.Refresh();
                        vm.SelectedPosition = oldPos;
                    }
                });
            }
        }
    }
}
