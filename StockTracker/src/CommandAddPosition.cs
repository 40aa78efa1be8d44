/*
 * Opens the edit-position dialog and adds the confirmed position to the data model. Modification
 * rights and the free-mode limit are checked both before and after the dialog.
 */
using System.Diagnostics;
using System.Windows;

namespace StockTracker
{
	public class CommandAddPosition : CommandBase
	{
		public CommandAddPosition(DataModel model) : base(model) { }

		public override bool CanExecute(object parameter)
		{
			return Model.CanModifyPositions && Model.IsLicenseStateKnown;
		}

		public override void Execute(object parameter)
		{
			Trace.WriteLine("Add Position");

			if (!Model.CanModifyPositions)
				return;
			if (!Model.CanAddManualPosition)
			{
				FreeModeLimitWindow.ShowFor(Model);
				return;
			}

			MainWindowViewModel mainWindowVM = parameter as MainWindowViewModel;
			EditPositionWindowViewModel viewmodel = new EditPositionWindowViewModel();
			EditPositionWindow editPositionWindow = new EditPositionWindow(viewmodel, Model)
			{
				Owner = Application.Current.MainWindow
			};
			bool? result = editPositionWindow.ShowDialog();

			if (result ?? false)
			{
				// The checks repeat because the model can change while the dialog is open.
				// Exceeding the limit shows the free-mode window instead of adding the position.
				if (!Model.CanModifyPositions)
					return;
				if (!Model.CanAddManualPosition)
				{
					FreeModeLimitWindow.ShowFor(Model);
					return;
				}

				Position newPos = new Position(viewmodel.Position);

				Utils.DoOnUIThread(() =>
				{
					Model.AddPosition(newPos);
					// Selection only moves if AddPosition actually kept the new position in the
					// list.
					if (mainWindowVM != null && Model.Positions.Contains(newPos))
						mainWindowVM.SelectedPosition = newPos;
				});
			}
		}
	}
}
