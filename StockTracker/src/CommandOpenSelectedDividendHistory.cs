/*
 * Opens a stock position's dividend history in the browser, using the position's stored URL or
 * else a Nasdaq dividend-history page built from its symbol.
 */
using System.Diagnostics;
using System.Windows;

namespace StockTracker;

/// <summary>
/// Opens the dividend history page for a stock position.
/// </summary>
public class CommandOpenSelectedDividendHistory : CommandBase
{
	public CommandOpenSelectedDividendHistory(DataModel model ) : base(model) { }

	public override bool CanExecute(object? parameter)
	{
		var pos = GetPosition(parameter);
		// Only stock positions qualify; other quote types, such as crypto, are disabled.
		if (pos != null && pos.QuoteType == QuoteProviderType.Stock)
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
			Process.Start(new ProcessStartInfo(GetDividendHistoryUrl(pos)) { UseShellExecute = true });
		}
	}

	/// <summary>
	/// A null position, or one without a stored URL, falls through to the built page; a null
	/// position uses an empty symbol.
	/// </summary>
	internal static string GetDividendHistoryUrl(Position? pos)
	{
		if (!string.IsNullOrWhiteSpace(pos?.DividendHistoryUrl))
		{
			return pos.DividendHistoryUrl;
		}
		// The symbol is escaped as a path segment; for example, BRK.B stays BRK.B and gives
		// .../stocks/BRK.B/dividend-history.
		var symbol = pos?.Symbol ?? string.Empty;
		return "https://www.nasdaq.com/market-activity/stocks/" + Uri.EscapeDataString(symbol) + "/dividend-history";
	}
}
