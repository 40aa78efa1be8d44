/*
 * Looks up a dividend pay date for a stock position through DividendPayDateLookupService and
 * applies it to the position. Execute starts the async lookup without awaiting it. The model's
 * in-progress flag, set by BeginDividendPayDateLookup and cleared in finally, stops a second
 * lookup from starting. A found result that has Suggested confidence or a per-share amount goes
 * through a confirmation window before it is applied; other found results are applied directly. A
 * miss is logged, opens a web search and informs the user.
 */
using System.Diagnostics;
using System.Windows;

namespace StockTracker;
public class CommandFindDividendPayDate : CommandBase
{
	private readonly DividendPayDateLookupService lookupService;

	/// <summary>
	/// This overload uses the default service; the other constructor takes a service supplied by
	/// the caller.
	/// </summary>
	public CommandFindDividendPayDate(DataModel model) : this(model, DividendPayDateLookupService.CreateDefault()) { }

	public CommandFindDividendPayDate(DataModel model, DividendPayDateLookupService lookupService) : base(model)
	{
		this.lookupService = lookupService;
	}

	public override bool CanExecute(object? parameter)
	{
		var pos = GetPosition(parameter);
		// Only stock positions qualify, and only one lookup may run at a time.
		return pos != null && pos.QuoteType == QuoteProviderType.Stock && !Model.IsDividendPayDateLookupInProgress;
	}

	public override void Execute(object? parameter)
	{
		// The task is discarded; ExecuteAsync catches exceptions from the lookup itself and
		// reports outcomes through the model log and windows.
		_ = ExecuteAsync(parameter);
	}

	private async Task ExecuteAsync(object? parameter)
	{
		var pos = GetPosition(parameter);
		if (pos == null)
		{
			return;
		}

		// Checked again because Execute can run without CanExecute. The flag takes no position
		// argument, so it blocks a lookup for any symbol.
		if (Model.IsDividendPayDateLookupInProgress)
		{
			return;
		}

		Model.BeginDividendPayDateLookup(pos.Symbol);
		Model.LogMessage($"Looking up dividend pay date for {pos.Symbol}...");
		DividendPayDateLookupResult result;
		try
		{
			result = await lookupService.LookupAsync(pos);
		}
		catch (Exception ex)
		{
			Trace.WriteLine(ex);
			// A thrown lookup becomes a NotFound result, so it follows the same path as a miss:
			// log, web search, then the information window.
			result = DividendPayDateLookupResult.NotFound($"Dividend pay date lookup failed for {pos.Symbol}: {ex.Message}");
		}
		finally
		{
			// Runs after both success and failure, so the in-progress flag cannot stay set and
			// block later lookups.
			Model.EndDividendPayDateLookup();
		}

		if (result.Found)
		{
			// Any result that carries a dividend amount is confirmed by the user, even when its
			// confidence is not Suggested.
			if (result.Confidence == DividendPayDateLookupConfidence.Suggested || result.DividendAmountPerShare.HasValue)
			{
				HandleSuggestedLookupResult(pos, result);
			}
			else
			{
				ApplyLookupResult(pos, result);
			}
			return;
		}

		Model.LogMessage(result.Message);
		OpenDividendSearch(pos.Symbol);
		AppMessageWindow.ShowInformation("Dividend Pay Date", $"StockTracker could not automatically find a dividend pay date for {pos.Symbol}.", "A web search has been opened so you can check it manually.");
	}

	private void ApplyLookupResult(Position pos, DividendPayDateLookupResult result)
	{
		// The schedule is written first so the monthly amount below uses the new schedule, or the
		// position's existing one when the result has none.
		if (result.Schedule.HasValue)
		{
			pos.DividendSchedule = result.Schedule.Value;
		}

		if (result.DividendAmountPerShare.HasValue)
		{
			var schedule = result.Schedule ?? pos.DividendSchedule;
			pos.MonthlyDividendPerShare = Position.CalculateMonthlyDividend(result.DividendAmountPerShare.Value, schedule);
		}

		// With no pay date, only the schedule and monthly amount set above are kept; totals are
		// not recalculated and nothing is logged.
		if (!result.PayDate.HasValue)
		{
			return;
		}

		pos.DividendDate = result.PayDate.Value;
		if (!string.IsNullOrWhiteSpace(result.SourceUrl))
		{
			pos.DividendHistoryUrl = result.SourceUrl;
		}
		Model.CalculateTotalDividends();
		// Clearing PositionsSaved enables CommandSavePositions, whose CanExecute requires it to be
		// false.
		Model.PositionsSaved = false;
		var confidence = GetConfidenceText(result.Confidence);
		var payment = result.DividendAmountPerShare.HasValue
			? $", dividend {result.DividendAmountPerShare.Value:C4}"
			: string.Empty;
		// The amount is formatted as currency with four decimals (C4) and the date as
		// month/day/year.
		Model.LogMessage($"{pos.Symbol} dividend pay date set to {result.PayDate.Value:MM/dd/yyyy}{payment} ({confidence}, {result.SourceName}).");
	}

	private void HandleSuggestedLookupResult(Position pos, DividendPayDateLookupResult result)
	{
		var suggestionWindow = new DividendPayDateSuggestionWindow(
			pos.Symbol,
			result,
			pos.DividendDate,
			pos.DividendSchedule,
			pos.DividendPerShare,
			pos.DividendHistoryUrl,
			() => OpenDividendLookupSource(pos.Symbol, result.SourceUrl))
		{
			Owner = Application.Current?.MainWindow
		};
		// A change is applied only when the window is accepted and has a selected pay date. The
		// user's chosen date, schedule and amount replace those from the lookup.
		if (suggestionWindow.ShowDialog() == true && suggestionWindow.SelectedPayDate.HasValue)
		{
			ApplyLookupResult(pos, result.WithPayDateScheduleAndDividendAmount(
				suggestionWindow.SelectedPayDate.Value,
				suggestionWindow.SelectedSchedule,
				suggestionWindow.SelectedDividendAmountPerShare));
			return;
		}
		Model.LogMessage($"{pos.Symbol} dividend pay date suggestion was not applied.");
	}

	private static string GetConfidenceText(DividendPayDateLookupConfidence confidence)
	{
		// Any confidence other than Exact or Suggested is reported as estimated.
		return confidence switch
		{
			DividendPayDateLookupConfidence.Exact => "exact",
			DividendPayDateLookupConfidence.Suggested => "suggested",
			_ => "estimated"
		};
	}

	private static void OpenDividendSearch(string symbol)
	{
		OpenUrl(DividendPayDateSearchQuery.BuildGoogleSearchUrl(symbol));
	}

	private static void OpenDividendLookupSource(string symbol, string? sourceUrl)
	{
		OpenUrl(GetDividendLookupSourceUrl(symbol, sourceUrl));
	}

	internal static string GetDividendLookupSourceUrl(string symbol, string? sourceUrl)
	{
		// A blank or missing source URL falls back to a web search for the symbol.
		return string.IsNullOrWhiteSpace(sourceUrl)
			? DividendPayDateSearchQuery.BuildGoogleSearchUrl(symbol)
			: sourceUrl;
	}

	private static void OpenUrl(string url)
	{
		// UseShellExecute passes the URL to the system's default handler, such as the browser.
		Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
	}
}
