/*
 * Checks that EditPositionWindowViewModel edits a copy of the position, turns CanAccept off for a
 * blank symbol and raises PropertyChanged for it, and stores a per-payment dividend as a monthly
 * amount based on the schedule.
 */
using Xunit;

namespace StockTracker.Tests;

public class WindowModelTests
{
    [Fact]
    public void EditPositionWindowViewModel_EditsACopyAndRefusesOkWithoutSymbol()
    {
        var original = new Position
        {
            Symbol = "MSFT",
            MonthlyDividendPerShare = 0.1m,
            DividendSchedule = DividendPaymentSchedule.Monthly
        };
        var viewModel = new EditPositionWindowViewModel(original);
        var changed = new List<string>();
        viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // A symbol of only whitespace counts as missing.
        viewModel.Position.Symbol = " ";
        Assert.False(viewModel.CanAccept);
        Assert.Contains(nameof(EditPositionWindowViewModel.CanAccept), changed);

        viewModel.Position.Symbol = "AAPL";
        viewModel.DividendPerShare = 0.75m;
        viewModel.DividendSchedule = DividendPaymentSchedule.Quarterly;

        Assert.True(viewModel.CanAccept);
        // 0.75 per quarterly payment is stored as 0.25 a month.
        Assert.Equal(0.25m, viewModel.Position.MonthlyDividendPerShare);
        // The original keeps its symbol, dividend and schedule, which shows the view model worked
        // on a copy.
        Assert.Equal(("MSFT", 0.1m, DividendPaymentSchedule.Monthly), (original.Symbol, original.MonthlyDividendPerShare, original.DividendSchedule));
    }
}
