/*
 * Loads a positions JSON file chosen in an open dialog, which starts in the current file's folder
 * with its name filled in. After a successful load that yields positions, prices are refreshed if
 * the model allows market data. Otherwise the free-mode limit window is shown when the loaded set
 * exceeds the limit.
 */
using System.IO;
using System.Diagnostics;

using Microsoft.Win32;

namespace StockTracker;
public class CommandLoadPositions : CommandBase
{
	public CommandLoadPositions(DataModel model ) : base(model) { }

	public override bool CanExecute(object? parameter)
	{
		return Model.CanModifyPositions;
    }

    public override void Execute(object? parameter)
    {
        Trace.WriteLine("Load Positions");
        if (!Model.CanModifyPositions)
        {
            return;
        }
        Utils.DoOnUIThread(() => {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            string currentFile = Model.PositionsFilePath;
            // Path.GetFileName returns null for a null path; the fallback keeps the dialog's
            // FileName non-null.
            string fileName = Path.GetFileName(currentFile) ?? string.Empty;
            string initialDirectory = PositionsDialogDirectory.GetInitialDirectory(currentFile);
            openFileDialog.DefaultDirectory = initialDirectory;
            openFileDialog.InitialDirectory = initialDirectory;
            openFileDialog.FileName = fileName;
            openFileDialog.DefaultExt = ".json";
            openFileDialog.Filter = "Json documents (.json)|*.json";

            if (openFileDialog.ShowDialog().GetValueOrDefault())
            {
                string positionsFilePath = openFileDialog.FileName;
                // Both must hold: a failed load or a load with no positions skips the refresh and
                // the limit check.
                if (Model.LoadPositions(positionsFilePath) && Model.HasPositions)
                {
                    if (Model.CanFetchMarketData)
                    {
                        Model.UpdatePrices();
                    }
                    else if (Model.IsFreeModeOverPositionLimit)
                    {
                        FreeModeLimitWindow.ShowFor(Model);
                    }
                }
            }
        });
    }
}
