/*
 * Adds up a set of positions in one pass to get portfolio-wide value, cost, change, gain and
 * dividend figures. It then scales the per-second dividend rate to a day, a month and a year, and
 * takes yields from the yearly figure.
 */
using System.Collections.Generic;

namespace StockTracker
{
    /// <summary>
    /// Totals for the portfolio.
    /// </summary>
    public class PortfolioTotals
    {
        public decimal TotalCurrentValue { get; private set; }

        public decimal Change { get; private set; }

        public decimal TotalCapitalGain { get; private set; }

        public decimal TotalCostBasis { get; private set; }

        public decimal TotalDividendPerSecond { get; private set; }

        public decimal TotalDividendPerDay { get; private set; }

        public decimal TotalDividendPerMonth { get; private set; }

        public decimal TotalDividendPerYear { get; private set; }

        public decimal PortfolioDividendYield { get; private set; }

        public decimal PortfolioYieldOnCost { get; private set; }

        public static PortfolioTotals Calculate(IEnumerable<Position> positions)
        {
            var totals = new PortfolioTotals();
            foreach (var position in positions)
            {
                totals.TotalCurrentValue += position.Value;
                // Cost basis is purchase price times shares: 10 shares bought at 25 add 250.
                totals.TotalCostBasis += position.PurchasePrice * position.Shares;
                totals.Change += position.TodaysCapitalGain;
                totals.TotalCapitalGain += position.CapitalGain;
                totals.TotalDividendPerSecond += position.Shares * position.DividendPerSharePerSecond;
            }

            totals.TotalDividendPerDay = totals.TotalDividendPerSecond * 24m * 60m * 60m;
            // A month is counted as 30 days and a year as 365 days, so the yearly total is 365/30
            // of the monthly total, not twelve times it.
            totals.TotalDividendPerMonth = totals.TotalDividendPerSecond * 30m * 24m * 60m * 60m;
            totals.TotalDividendPerYear = totals.TotalDividendPerSecond * 365m * 24m * 60m * 60m;
            // Yield is a fraction, not a percent: 120 a year on a value of 3000 gives 0.04. An
            // empty or zero-value portfolio gives zero instead of dividing by zero.
            totals.PortfolioDividendYield = totals.TotalCurrentValue > decimal.Zero ? totals.TotalDividendPerYear / totals.TotalCurrentValue : decimal.Zero;
            // Same as the yield above, but measured against what was paid for the shares instead
            // of what they are worth now.
            totals.PortfolioYieldOnCost = totals.TotalCostBasis > decimal.Zero ? totals.TotalDividendPerYear / totals.TotalCostBasis : decimal.Zero;
            return totals;
        }
    }
}
