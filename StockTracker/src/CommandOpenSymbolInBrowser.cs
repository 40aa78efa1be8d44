using System.Diagnostics;
using System.Windows;

namespace StockTracker;

/// <summary>
/// Opens a quote page: crypto positions go to a crypto price page, all others to the Yahoo
/// quote page.
/// </summary>
public class CommandOpenSymbolInBrowser : CommandBase
{
	public CommandOpenSymbolInBrowser(DataModel model ) : base(model) { }

	public override bool CanExecute(object? parameter)
	{
		var pos = GetPosition(parameter);
		if (pos != null)
		{
			return true;
		}
		return false;
	}

	public override void Execute(object? parameter)
	{
		var pos = GetPosition(parameter);
		if (pos != null)
		{
			var symbol = Uri.EscapeDataString(pos.Symbol);
			var url = "https://finance.yahoo.com/quote/" + symbol + "/";
			if (pos.QuoteType == QuoteProviderType.Crypto)
			{
				url = "https://www.coindesk.com/price/" + symbol;
			}
			Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
		}
	}
}
