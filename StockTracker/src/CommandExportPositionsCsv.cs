/*
 * Exports the current positions to a CSV file chosen in a save dialog. The dialog opens in the
 * folder of the loaded positions file and suggests that file's name with a .csv extension. Any
 * failure while building the dialog or exporting is logged to the model, traced and shown in an
 * error window, and is not rethrown.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace StockTracker;
public class CommandExportPositionsCsv : CommandBase
{
	public CommandExportPositionsCsv(DataModel model ) : base(model) { }

	public override bool CanExecute(object? parameter)
	{
		// Enabled by the model's CanUpdatePrices flag, the same gate the save commands use.
		return Model.CanUpdatePrices;
    }

    public override void Execute(object? parameter)
    {
        Trace.WriteLine("Export Positions CSV");
        Utils.DoOnUIThread(() => {
            try
            {
                string currentFile = Model.PositionsFilePath;
                string defaultName = Path.GetFileNameWithoutExtension(currentFile);
                string initialDirectory = PositionsDialogDirectory.GetInitialDirectory(currentFile);
                // With no usable current name, such as an empty PositionsFilePath, the suggestion
                // is portfolio.csv; otherwise holdings.json is suggested as holdings.csv.
                SaveFileDialog saveFileDialog = new SaveFileDialog()
                {
                    DefaultDirectory = initialDirectory,
                    InitialDirectory = initialDirectory,
                    FileName = string.IsNullOrWhiteSpace(defaultName) ? "portfolio.csv" : defaultName + ".csv",
                    DefaultExt = ".csv",
                    Filter = "CSV files (.csv)|*.csv"
                };
                if (saveFileDialog.ShowDialog().GetValueOrDefault())
                {
                    Model.ExportPositionsCsv(saveFileDialog.FileName);
                }
            }
            catch(Exception ex)
            {
                Model.LogMessage("Failed exporting positions CSV.");
                Model.LogMessage(ex.Message);
                Trace.WriteLine(ex);
                AppMessageWindow.ShowError("Export Positions CSV", "Positions could not be exported.", ex.Message);
            }
        });
    }
}
