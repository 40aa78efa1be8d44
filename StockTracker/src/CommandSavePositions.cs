/*
 * Two save commands share the model. CommandSavePositions writes to the current positions file,
 * and CommandSavePositionsAs asks for a JSON path first. When there is no current file path, the
 * plain save builds a CommandSavePositionsAs and runs it if that command allows it.
 */
using Microsoft.Win32;

using System.IO;
using System.Diagnostics;

namespace StockTracker;
public class CommandSavePositions : CommandBase
{
    public CommandSavePositions(DataModel model ) : base(model) { }

    public override bool CanExecute(object? parameter)
    {
        // Disabled once the positions are saved; steps that set PositionsSaved to false, such as
        // applying a dividend date, enable it again.
        return Model.CanUpdatePrices && !Model.PositionsSaved;
    }

    public override void Execute(object? parameter)
    {
        Trace.WriteLine("Save Positions");
        // A parameter that is not a main view model becomes null; it is only passed on to the Save
        // As command.
        MainWindowViewModel? vm = parameter as MainWindowViewModel;
        Utils.DoOnUIThread(() => {
            if (string.IsNullOrEmpty(Model.PositionsFilePath))
            {
                var cmd = new CommandSavePositionsAs(Model);
                // The CanExecute check is needed here because calling Execute directly would skip
                // the CanUpdatePrices gate.
                if (cmd.CanExecute(vm))
                {
                    cmd.Execute(vm);
                }
            }
            else
            {
                Model.SavePositions();
            }
        });
    }
}

public class CommandSavePositionsAs : CommandBase
{
    public CommandSavePositionsAs(DataModel model ) : base(model) { }

    public override bool CanExecute(object? parameter)
    {
        return Model.CanUpdatePrices;
    }

    public override void Execute(object? parameter)
    {
        Trace.WriteLine("Save Positions As");
        Utils.DoOnUIThread(() => {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            string currentFile = Model.PositionsFilePath;
            // Path.GetFileName returns null only for a null path; the fallback keeps the dialog's
            // FileName non-null.
            string fileName = Path.GetFileName(currentFile) ?? string.Empty;
            string initialDirectory = PositionsDialogDirectory.GetInitialDirectory(currentFile);

            saveFileDialog.DefaultDirectory = initialDirectory;
            saveFileDialog.InitialDirectory = initialDirectory;
            saveFileDialog.FileName = fileName;
            saveFileDialog.DefaultExt = ".json";
            saveFileDialog.Filter = "Json documents (.json)|*.json";

            if (saveFileDialog.ShowDialog().GetValueOrDefault())
            {
                string positionsFilePath = saveFileDialog.FileName;
                // Nothing is written when the dialog is cancelled or closed, because
                // GetValueOrDefault treats a null result as false.
                Model.SavePositionsAs(positionsFilePath);
            }
        });
    }
}
