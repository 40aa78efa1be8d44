/*
 * Turns a set of positions into ready-to-draw chart descriptions for the portfolio charts window.
 * Build first merges positions into one PortfolioChartHolding per symbol through GetHoldings, then
 * picks a chart builder by the exact chart-type text, with allocation as the fallback. Each chart
 * builder filters and orders the holdings, then passes them to one of three shared shapes: single
 * bars, signed gain/loss bars, or grouped bars with one bar per series. The scatter chart builds
 * points instead. Every result carries the symbols in bar order, a legend, summary text and text
 * for an empty chart.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ScottPlot;

namespace StockTracker;

internal static class PortfolioChartDataBuilder
{
    /// <summary>
    /// Fixed series colors shared across charts, so a measure such as current value or yield keeps
    /// one color whichever chart shows it.
    /// </summary>
    private static readonly Color CurrentValueColor = Color.FromHex("#60a5fa");
    private static readonly Color CostBasisColor = Color.FromHex("#fbbf24");
    private static readonly Color DividendColor = Color.FromHex("#2dd4bf");
    private static readonly Color PositiveColor = Color.FromHex("#34d399");
    private static readonly Color NegativeColor = Color.FromHex("#fb7185");
    private static readonly Color YieldColor = Color.FromHex("#a78bfa");
    private static readonly Color YieldOnCostColor = Color.FromHex("#f472b6");

    /// <summary>
    /// The chartType text must match a case exactly, and any other value, including null, yields
    /// the allocation chart. Holdings are materialised once, so each builder can sum and enumerate
    /// them repeatedly without re-running the grouping.
    /// </summary>
    public static PortfolioChartData Build(IEnumerable<Position> positions, string chartType)
    {
        var holdings = GetHoldings(positions).ToList();

        return chartType switch
        {
            "Cost Basis vs Current Value" => BuildCostBasisVsCurrentValue(holdings),
            "Unrealized Gain/Loss" => BuildUnrealizedGainLoss(holdings),
            "Today's Movers" => BuildTodaysMovers(holdings),
            "Dividend Income Weight vs Portfolio Weight" => BuildDividendIncomeWeightVsPortfolioWeight(holdings),
            "Yield by Holding" => BuildYieldByHolding(holdings),
            "Yield on Cost by Holding" => BuildYieldOnCostByHolding(holdings),
            "Current Yield vs Yield on Cost" => BuildCurrentYieldVsYieldOnCost(holdings),
            "Income Efficiency Scatter" => BuildIncomeEfficiencyScatter(holdings),
            _ => BuildAllocation(holdings),
        };
    }

    /// <summary>
    /// Skips null positions, blank symbols and positions with no shares, then merges lots that
    /// share a symbol, ignoring case; the group keeps the symbol casing of its first position. Cost
    /// basis is summed per lot as purchase price times shares: lots of 10 at 5 and 5 at 8 give 50 +
    /// 40 = 90. The result is lazy, so it is evaluated again on each enumeration.
    /// </summary>
    internal static IEnumerable<PortfolioChartHolding> GetHoldings(IEnumerable<Position> positions)
    {
        return (positions ?? Enumerable.Empty<Position>())
            .Where(position => position != null && !string.IsNullOrWhiteSpace(position.Symbol) && position.Shares > 0m)
            .GroupBy(position => position.Symbol, StringComparer.OrdinalIgnoreCase)
            .Select(group => new PortfolioChartHolding(
                group.Key,
                group.Sum(position => position.Value),
                group.Sum(position => position.PurchasePrice * position.Shares),
                group.Sum(position => position.TodaysCapitalGain),
                group.Sum(position => position.CapitalGain),
                group.Sum(position => position.YearlyDividend)));
    }

    /// <summary>
    /// Uses the same symbol and share filter as GetHoldings, plus at least one price or dividend
    /// above zero. The charts command uses it to decide whether to enable itself.
    /// </summary>
    internal static bool HasChartablePosition(Position position)
    {
        return position != null
            && !string.IsNullOrWhiteSpace(position.Symbol)
            && position.Shares > 0m
            && (position.CurrentPrice > 0m
                || position.PurchasePrice > 0m
                || position.PreviousClose > 0m
                || position.YearlyDividend > 0m);
    }

    private static PortfolioChartData BuildAllocation(IReadOnlyList<PortfolioChartHolding> holdings)
    {
        // The total covers every holding, including any with zero or negative value that the
        // filter below drops, so tooltip shares are taken of this whole total: 250 of 1000 shows
        // 25.00%.
        var totalValue = holdings.Sum(holding => holding.Value);
        // Largest value comes first. Equal values fall back to symbol order, ignoring case, so the
        // bar order is stable.
        var values = holdings
            .Where(holding => holding.Value > 0m)
            .OrderByDescending(holding => holding.Value)
            .ThenBy(holding => holding.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return BuildSingleBarChart(
            title: "Portfolio Allocation by Current Value",
            yLabel: "Current Value",
            holdings: values,
            valueSelector: holding => holding.Value,
            valueFormatter: value => value.ToString("C2"),
            tooltipBuilder: holding => $"{holding.Symbol}{Environment.NewLine}{holding.Value:C2}{Environment.NewLine}{FormatPercent(holding.Value, totalValue)} of portfolio",
            legendName: "Current Value",
            color: CurrentValueColor,
            summaryText: $"{values.Count} holdings   Total: {totalValue:C2}",
            emptyText: "No positions with current value to chart.");
    }

    private static PortfolioChartData BuildCostBasisVsCurrentValue(IReadOnlyList<PortfolioChartHolding> holdings)
    {
        // A holding stays if either measure is positive, so a position with cost but no current
        // price still gets its cost bar.
        var values = holdings
            .Where(holding => holding.Value > 0m || holding.CostBasis > 0m)
            .OrderByDescending(holding => holding.Value)
            .ThenBy(holding => holding.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return BuildGroupedBarChart(
            title: "Cost Basis vs Current Value",
            yLabel: "Dollars",
            holdings: values,
            series:
            [
                new PortfolioChartSeriesDefinition(
                    "Cost Basis",
                    CostBasisColor,
                    holding => holding.CostBasis,
                    value => value.ToString("C2")),
                new PortfolioChartSeriesDefinition(
                    "Current Value",
                    CurrentValueColor,
                    holding => holding.Value,
                    value => value.ToString("C2")),
            ],
            summaryText: $"{values.Count} holdings",
            emptyText: "No positions with cost basis or current value to chart.");
    }

    private static PortfolioChartData BuildUnrealizedGainLoss(IReadOnlyList<PortfolioChartHolding> holdings)
    {
        // Zero gains are dropped, and the remaining bars run from the biggest gain down to the
        // biggest loss.
        var values = holdings
            .Where(holding => holding.CapitalGain != 0m)
            .OrderByDescending(holding => holding.CapitalGain)
            .ThenBy(holding => holding.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return BuildSignedBarChart(
            title: "Unrealized Gain/Loss by Position",
            yLabel: "Gain/Loss",
            holdings: values,
            valueSelector: holding => holding.CapitalGain,
            valueFormatter: value => value.ToString("C2"),
            summaryText: $"{values.Count} holdings",
            emptyText: "No unrealized gain or loss to chart.");
    }

    private static PortfolioChartData BuildTodaysMovers(IReadOnlyList<PortfolioChartHolding> holdings)
    {
        // Same shape as the gain/loss chart but on today's change in value, so the day's gainers
        // lead and its losers trail.
        var values = holdings
            .Where(holding => holding.TodaysChange != 0m)
            .OrderByDescending(holding => holding.TodaysChange)
            .ThenBy(holding => holding.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return BuildSignedBarChart(
            title: "Today's Movers by Position",
            yLabel: "Today's Value Change",
            holdings: values,
            valueSelector: holding => holding.TodaysChange,
            valueFormatter: value => value.ToString("C2"),
            summaryText: $"{values.Count} holdings",
            emptyText: "No daily movement to chart.");
    }

    private static PortfolioChartData BuildDividendIncomeWeightVsPortfolioWeight(IReadOnlyList<PortfolioChartHolding> holdings)
    {
        // Both totals cover all holdings and feed the percent shares below. A zero total makes
        // every share 0 instead of dividing by zero.
        var totalValue = holdings.Sum(holding => holding.Value);
        var totalDividend = holdings.Sum(holding => holding.YearlyDividend);
        var values = holdings
            .Where(holding => holding.Value > 0m || holding.YearlyDividend > 0m)
            .OrderByDescending(holding => totalDividend > 0m ? holding.YearlyDividend / totalDividend : 0m)
            .ThenByDescending(holding => totalValue > 0m ? holding.Value / totalValue : 0m)
            .ThenBy(holding => holding.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Both series are in percent points: a value of 250 out of 1000 plots as 25, and its
        // tooltip reads 25.00%.
        return BuildGroupedBarChart(
            title: "Dividend Income Weight vs Portfolio Weight",
            yLabel: "Percent",
            holdings: values,
            series:
            [
                new PortfolioChartSeriesDefinition(
                    "Portfolio Weight",
                    CurrentValueColor,
                    holding => PercentPoints(holding.Value, totalValue),
                    value => $"{value:N2}%"),
                new PortfolioChartSeriesDefinition(
                    "Dividend Income Weight",
                    DividendColor,
                    holding => PercentPoints(holding.YearlyDividend, totalDividend),
                    value => $"{value:N2}%"),
            ],
            summaryText: $"{values.Count} holdings   Yearly Dividend: {totalDividend:C2}",
            emptyText: "No portfolio value or dividend income to chart.");
    }

    private static PortfolioChartData BuildYieldByHolding(IReadOnlyList<PortfolioChartHolding> holdings)
    {
        // Yield is dividend over current value, so holdings without value or dividend have a yield
        // of 0 and are left out.
        var values = holdings
            .Where(holding => holding.Yield > 0m)
            .OrderByDescending(holding => holding.Yield)
            .ThenBy(holding => holding.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Bars plot yield in percent points, so 0.05 becomes 5. The tooltip formats the raw
        // fraction with P2, which also shows 5.00%.
        return BuildSingleBarChart(
            title: "Yield by Holding",
            yLabel: "Yield Percent",
            holdings: values,
            valueSelector: holding => holding.Yield * 100m,
            valueFormatter: value => $"{value:N2}%",
            tooltipBuilder: holding => $"{holding.Symbol}{Environment.NewLine}"
                                       + $"Yield: {holding.Yield:P2}{Environment.NewLine}"
                                       + $"Yearly Dividend: {holding.YearlyDividend:C2}",
            legendName: "Current Yield",
            color: YieldColor,
            summaryText: $"{values.Count} dividend holdings",
            emptyText: "No holdings with current dividend yield to chart.");
    }

    private static PortfolioChartData BuildYieldOnCostByHolding(IReadOnlyList<PortfolioChartHolding> holdings)
    {
        // Yield on cost divides the dividend by the summed cost basis, so a holding bought for
        // 1000 that pays 50 a year has 0.05 whatever its current price.
        var values = holdings
            .Where(holding => holding.YieldOnCost > 0m)
            .OrderByDescending(holding => holding.YieldOnCost)
            .ThenBy(holding => holding.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return BuildSingleBarChart(
            title: "Yield on Cost by Holding",
            yLabel: "Yield on Cost Percent",
            holdings: values,
            valueSelector: holding => holding.YieldOnCost * 100m,
            valueFormatter: value => $"{value:N2}%",
            tooltipBuilder: holding => $"{holding.Symbol}{Environment.NewLine}"
                                       + $"Yield on Cost: {holding.YieldOnCost:P2}{Environment.NewLine}"
                                       + $"Yearly Dividend: {holding.YearlyDividend:C2}",
            legendName: "Yield on Cost",
            color: YieldOnCostColor,
            summaryText: $"{values.Count} dividend holdings",
            emptyText: "No holdings with yield on cost to chart.");
    }

    private static PortfolioChartData BuildCurrentYieldVsYieldOnCost(IReadOnlyList<PortfolioChartHolding> holdings)
    {
        // A holding is kept if either yield is positive. It is ordered by current yield, with
        // yield on cost breaking ties.
        var values = holdings
            .Where(holding => holding.Yield > 0m || holding.YieldOnCost > 0m)
            .OrderByDescending(holding => holding.Yield)
            .ThenByDescending(holding => holding.YieldOnCost)
            .ThenBy(holding => holding.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return BuildGroupedBarChart(
            title: "Current Yield vs Yield on Cost",
            yLabel: "Percent",
            holdings: values,
            series:
            [
                new PortfolioChartSeriesDefinition(
                    "Current Yield",
                    YieldColor,
                    holding => holding.Yield * 100m,
                    value => $"{value:N2}%"),
                new PortfolioChartSeriesDefinition(
                    "Yield on Cost",
                    YieldOnCostColor,
                    holding => holding.YieldOnCost * 100m,
                    value => $"{value:N2}%"),
            ],
            summaryText: $"{values.Count} dividend holdings",
            emptyText: "No holdings with yield data to chart.");
    }

    private static PortfolioChartData BuildIncomeEfficiencyScatter(IReadOnlyList<PortfolioChartHolding> holdings)
    {
        // Only holdings with both value and dividend can be placed. Ordering by value does not
        // move any point, because x is the value itself.
        var points = holdings
            .Where(holding => holding.Value > 0m && holding.YearlyDividend > 0m)
            .OrderBy(holding => holding.Value)
            .Select(holding => new PortfolioChartPoint(
                holding.Symbol,
                (double)holding.Value,
                (double)holding.YearlyDividend,
                DividendColor,
                $"{holding.Symbol}{Environment.NewLine}"
                + $"Current Value: {holding.Value:C2}{Environment.NewLine}"
                + $"Yearly Dividend: {holding.YearlyDividend:C2}{Environment.NewLine}"
                + $"Yield: {holding.Yield:P2}"))
            .ToList();

        // Scatter data has no symbols and no bars, and isScatter marks it as point data with
        // numeric axes on both sides.
        return new PortfolioChartData(
            title: "Income Efficiency Scatter",
            xLabel: "Current Value",
            yLabel: "Yearly Dividend Income",
            symbols: [],
            bars: [],
            points: points,
            legend:
            [
                new PortfolioChartLegendItem("Holding", DividendColor),
            ],
            summaryText: $"{points.Count} dividend holdings",
            emptyText: "No holdings with current value and dividend income to chart.",
            isScatter: true);
    }

    /// <summary>
    /// Places one bar per holding at integer x positions 0, 1, 2, so the bars line up with
    /// Symbols by index. The formatter is not used here; the tooltip comes wholly from
    /// tooltipBuilder.
    /// </summary>
    private static PortfolioChartData BuildSingleBarChart(
        string title,
        string yLabel,
        IReadOnlyList<PortfolioChartHolding> holdings,
        Func<PortfolioChartHolding, decimal> valueSelector,
        Func<decimal, string> valueFormatter,
        Func<PortfolioChartHolding, string> tooltipBuilder,
        string legendName,
        Color color,
        string summaryText,
        string emptyText)
    {
        // Each bar spans from 0 to the selected value, converted from decimal to double for
        // plotting. The 0.72 width leaves a gap between neighbouring symbols.
        var bars = holdings
            .Select((holding, index) => new PortfolioChartBar(
                holding.Symbol,
                index,
                0d,
                (double)valueSelector(holding),
                0.72,
                color,
                tooltipBuilder(holding)))
            .ToList();

        return new PortfolioChartData(
            title: title,
            xLabel: "Symbol",
            yLabel: yLabel,
            symbols: holdings.Select(holding => holding.Symbol).ToArray(),
            bars: bars,
            points: [],
            legend:
            [
                new PortfolioChartLegendItem(legendName, color),
            ],
            summaryText: summaryText,
            emptyText: emptyText,
            isScatter: false);
    }

    /// <summary>
    /// Bars are colored by value instead of by series: non-negative values get the gain color and
    /// negative values the loss color, and the legend lists both. Unlike single bars, the tooltip
    /// is built here from the symbol and the formatted value.
    /// </summary>
    private static PortfolioChartData BuildSignedBarChart(
        string title,
        string yLabel,
        IReadOnlyList<PortfolioChartHolding> holdings,
        Func<PortfolioChartHolding, decimal> valueSelector,
        Func<decimal, string> valueFormatter,
        string summaryText,
        string emptyText)
    {
        var bars = holdings
            .Select((holding, index) =>
            {
                var value = valueSelector(holding);
                return new PortfolioChartBar(
                    holding.Symbol,
                    index,
                    0d,
                    (double)value,
                    0.72,
                    value >= 0m ? PositiveColor : NegativeColor,
                    $"{holding.Symbol}{Environment.NewLine}{valueFormatter(value)}");
            })
            .ToList();

        return new PortfolioChartData(
            title: title,
            xLabel: "Symbol",
            yLabel: yLabel,
            symbols: holdings.Select(holding => holding.Symbol).ToArray(),
            bars: bars,
            points: [],
            legend:
            [
                new PortfolioChartLegendItem("Gain", PositiveColor),
                new PortfolioChartLegendItem("Loss", NegativeColor),
            ],
            summaryText: summaryText,
            emptyText: emptyText,
            isScatter: false);
    }

    private static PortfolioChartData BuildGroupedBarChart(
        string title,
        string yLabel,
        IReadOnlyList<PortfolioChartHolding> holdings,
        IReadOnlyList<PortfolioChartSeriesDefinition> series,
        string summaryText,
        string emptyText)
    {
        var bars = new List<PortfolioChartBar>();
        // Bar width shrinks as series are added, capped at 0.34, with a 0.04 gap between bars in a
        // group. With two series the width is 0.34, the step 0.38 and the centre 0.5, so bars sit
        // at index -0.19 and +0.19. With three series the width is 0.26, the step 0.30, and the
        // offsets -0.30, 0 and +0.30.
        var barWidth = Math.Min(0.34, 0.78 / series.Count);
        var offsetStep = barWidth + 0.04;
        var offsetCenter = (series.Count - 1) / 2d;

        // Bars are added holding by holding and then series by series, so the list interleaves the
        // series.
        for (var holdingIndex = 0; holdingIndex < holdings.Count; holdingIndex++)
        {
            for (var seriesIndex = 0; seriesIndex < series.Count; seriesIndex++)
            {
                var seriesDefinition = series[seriesIndex];
                var value = seriesDefinition.ValueSelector(holdings[holdingIndex]);
                // Holding index is the category centre, so grouped bars stay aligned with the same
                // Symbols as single bars.
                var position = holdingIndex + ((seriesIndex - offsetCenter) * offsetStep);
                // Each tooltip names its series, because several bars share one symbol.
                bars.Add(new PortfolioChartBar(
                    holdings[holdingIndex].Symbol,
                    position,
                    0d,
                    (double)value,
                    barWidth,
                    seriesDefinition.Color,
                    $"{holdings[holdingIndex].Symbol}{Environment.NewLine}"
                    + $"{seriesDefinition.Name}: {seriesDefinition.ValueFormatter(value)}"));
            }
        }

        // The legend has one entry per series, in series order and with the series colors.
        return new PortfolioChartData(
            title: title,
            xLabel: "Symbol",
            yLabel: yLabel,
            symbols: holdings.Select(holding => holding.Symbol).ToArray(),
            bars: bars,
            points: [],
            legend: series.Select(item => new PortfolioChartLegendItem(item.Name, item.Color)).ToArray(),
            summaryText: summaryText,
            emptyText: emptyText,
            isScatter: false);
    }

    /// <summary>
    /// Formats a share of the total with P2. A zero or negative total gives the fixed 0.00% text
    /// instead of dividing by zero.
    /// </summary>
    private static string FormatPercent(decimal value, decimal total)
    {
        if (total <= 0m)
            return "0.00%";

        return (value / total).ToString("P2");
    }

    /// <summary>
    /// Uses the same guard as FormatPercent but returns a number in percent points for plotting.
    /// </summary>
    private static decimal PercentPoints(decimal value, decimal total)
    {
        if (total <= 0m)
            return 0m;

        return (value / total) * 100m;
    }
}

/// <summary>
/// Merged per-symbol totals that are read-only once built. Yield and YieldOnCost are computed on
/// each read and are 0 when their divisor is not positive, so filters on "&gt; 0" also drop
/// holdings without value or cost.
/// </summary>
internal sealed class PortfolioChartHolding
{
    public PortfolioChartHolding(
        string symbol,
        decimal value,
        decimal costBasis,
        decimal todaysChange,
        decimal capitalGain,
        decimal yearlyDividend)
    {
        Symbol = symbol;
        Value = value;
        CostBasis = costBasis;
        TodaysChange = todaysChange;
        CapitalGain = capitalGain;
        YearlyDividend = yearlyDividend;
    }

    public string Symbol { get; }
    public decimal Value { get; }
    public decimal CostBasis { get; }
    public decimal TodaysChange { get; }
    public decimal CapitalGain { get; }
    public decimal YearlyDividend { get; }
    public decimal Yield => Value > 0m ? YearlyDividend / Value : 0m;
    public decimal YieldOnCost => CostBasis > 0m ? YearlyDividend / CostBasis : 0m;
}

/// <summary>
/// One series in a grouped bar chart: its legend name and color, how to pull its value from a
/// holding, and how to write that value in the tooltip.
/// </summary>
internal sealed class PortfolioChartSeriesDefinition
{
    public PortfolioChartSeriesDefinition(
        string name,
        Color color,
        Func<PortfolioChartHolding, decimal> valueSelector,
        Func<decimal, string> valueFormatter)
    {
        Name = name;
        Color = color;
        ValueSelector = valueSelector;
        ValueFormatter = valueFormatter;
    }

    public string Name { get; }
    public Color Color { get; }
    public Func<PortfolioChartHolding, decimal> ValueSelector { get; }
    public Func<decimal, string> ValueFormatter { get; }
}
