/*
 * Shows the provider settings dialog modally over the main window on the UI thread. Any exception
 * while building or showing it is logged to the model, traced and reported in an error window.
 */
using System.Diagnostics;
using System.Windows;

namespace StockTracker;
public class CommandShowProviderSettings : CommandBase
{
    public CommandShowProviderSettings(DataModel model ) : base(model) { }

    /// <summary>
    /// With no CanExecute override, whether the command is enabled depends on CommandBase.
    /// </summary>
    public override void Execute(object? parameter)
    {
        Utils.DoOnUIThread(() => {
            try
            {
                var vm = new ProviderSettingsWindowViewModel(Model);
                var win = new ProviderSettingsWindow(vm) { Owner = Application.Current.MainWindow };
                win.ShowDialog();
            }
            catch(Exception ex)
            {
                Model.LogMessage("Failed showing provider settings window.");
                Model.LogMessage(ex.Message);
                Trace.WriteLine(ex);
                AppMessageWindow.ShowError("Provider Settings", "Provider settings could not be opened.", ex.Message);
            }
        });
    }
}
