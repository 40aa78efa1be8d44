/*
 * Opens the dividend income chart as a modeless window. It is enabled when no market data refresh
 * is running and at least one position has a plottable dividend. Errors while opening are logged
 * and shown with the messages of the whole inner-exception chain.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;

namespace StockTracker;
public class CommandShowDividendIncomeChart : CommandBase
{
	public CommandShowDividendIncomeChart(DataModel model ) : base(model) { }

	public override bool CanExecute(object? parameter)
	{
		return Model != null && !Model.IsMarketDataRefreshInProgress && Model.Positions.Any(DividendChartDataBuilder.HasPlottableDividend);
	}

	public override void Execute(object? parameter)
	{
		// Execute enforces the same conditions because callers may bypass CanExecute.
		if (!CanExecute(parameter))
		{
			return;
		}

		Utils.DoOnUIThread(() => {
			try
			{
				var vm = new DividendIncomeChartWindowViewModel(Model);
				var win = new DividendIncomeChartWindow(vm) { Owner = Application.Current.MainWindow };
				// Show is used instead of ShowDialog, so the chart stays open while the main
				// window remains usable.
				win.Show();
			}
			catch(Exception ex)
			{
				var details = FormatExceptionMessages(ex);
				Model.LogMessage("Failed showing dividend income chart window.");
				Model.LogMessage(details);
				Trace.WriteLine(ex);
				AppMessageWindow.ShowError("Dividend Income Chart", "Dividend income chart could not be opened.", details);
			}
		});
	}

	private static string FormatExceptionMessages(Exception exception)
	{
		var builder = new StringBuilder();
		// Walks the InnerException chain and writes one message per line; an outer exception with
		// one inner exception gives two lines.
		for (Exception? current = exception; current != null; current = current.InnerException)
		{
			if (builder.Length > 0)
			{
				builder.AppendLine();
			}

			builder.Append(current.Message);
		}

		return builder.ToString();
	}
}
