/*
 * Command that opens the portfolio charts window on the UI thread, owned by the main window. It is
 * enabled only when a model exists, no market data refresh is running, and at least one position
 * could be charted. Any failure while opening is logged and shown in an error dialog.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;

namespace StockTracker
{
    public class CommandShowPortfolioAllocationChart : CommandBase
    {
        public CommandShowPortfolioAllocationChart(DataModel model)
            : base(model)
        {
        }

        public override bool CanExecute(object parameter)
        {
            return Model != null
                && !Model.IsMarketDataRefreshInProgress
                && Model.Positions.Any(PortfolioChartDataBuilder.HasChartablePosition);
        }

        public override void Execute(object parameter)
        {
            // Re-checks the enabled state because Execute can be called directly, without the
            // command's own check running first.
            if (!CanExecute(parameter))
                return;

            Utils.DoOnUIThread(() =>
            {
                try
                {
                    var viewModel = new PortfolioAllocationChartWindowViewModel(Model);
                    var window = new PortfolioAllocationChartWindow(viewModel)
                    {
                        Owner = Application.Current.MainWindow
                    };

                    window.Show();
                }
                catch (Exception error)
                {
                    // The joined messages go to the model log and to the dialog, while the full
                    // exception with its stack trace goes only to trace output.
                    var details = FormatExceptionMessages(error);
                    Model.LogMessage("Failed showing portfolio charts window.");
                    Model.LogMessage(details);
                    System.Diagnostics.Trace.WriteLine(error);
                    AppMessageWindow.ShowError(
                        "Portfolio Charts",
                        "Portfolio charts could not be opened.",
                        details);
                }
            });
        }

        private static string FormatExceptionMessages(Exception exception)
        {
            var builder = new StringBuilder();
            // Walks the InnerException chain from the outermost exception inward. An outer "Load
            // failed" wrapping "File missing" gives those two messages on separate lines.
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (builder.Length > 0)
                    builder.AppendLine();

                builder.Append(current.Message);
            }

            return builder.ToString();
        }
    }
}
