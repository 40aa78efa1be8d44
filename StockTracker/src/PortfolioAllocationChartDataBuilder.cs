/*
 * Holds the chart data that the chart window renders, and builds the allocation breakdown from
 * positions. PortfolioChartData carries either bars or scatter points, along with labels, legend
 * and text. The bar and point records keep tooltip text so that hover lookups can return it
 * directly. PortfolioAllocationChartDataBuilder.Build keeps holdings with a positive value, orders
 * them and turns each value into its fraction of the total.
 */
using System.Windows.Media;

namespace StockTracker;

public sealed class PortfolioChartData
{
    public PortfolioChartData(
        string title,
        string xLabel,
        string yLabel,
        IReadOnlyList<string> symbols,
        IReadOnlyList<PortfolioChartBar> bars,
        IReadOnlyList<PortfolioChartPoint> points,
        IReadOnlyList<PortfolioChartLegendItem> legend,
        string summaryText,
        string emptyText,
        bool isScatter)
    {
        Title = title;
        XLabel = xLabel;
        YLabel = yLabel;
        Symbols = symbols;
        Bars = bars;
        Points = points;
        Legend = legend;
        SummaryText = summaryText;
        EmptyText = emptyText;
        IsScatter = isScatter;
    }

    public string Title { get; }
    public string XLabel { get; }
    public string YLabel { get; }
    public IReadOnlyList<string> Symbols { get; }
    public IReadOnlyList<PortfolioChartBar> Bars { get; }
    public IReadOnlyList<PortfolioChartPoint> Points { get; }
    public IReadOnlyList<PortfolioChartLegendItem> Legend { get; }
    public string SummaryText { get; }
    public string EmptyText { get; }
    public bool IsScatter { get; }
    /// <summary>
    /// Empty only when both lists are empty, so a chart with just a legend or summary still counts
    /// as empty.
    /// </summary>
    public bool IsEmpty => Bars.Count == 0 && Points.Count == 0;
}

public sealed class PortfolioChartBar
{
    public PortfolioChartBar(
        string symbol,
        double position,
        double valueBase,
        double value,
        double width,
        ScottPlot.Color plotColor,
        string tooltipText)
    {
        Symbol = symbol;
        Position = position;
        ValueBase = valueBase;
        Value = value;
        Width = width;
        PlotColor = plotColor;
        TooltipText = tooltipText;
    }

    public string Symbol { get; }
    public double Position { get; }
    public double ValueBase { get; }
    public double Value { get; }
    public double Width { get; }
    public ScottPlot.Color PlotColor { get; }
    public string TooltipText { get; }

    /// <summary>
    /// Hit test in plot coordinates for mouse hover. For example, Position 2 and Width 0.8 accept x
    /// from 1.6 to 2.4. Min and max let a bar below its base work too: ValueBase 5 and Value -3
    /// accept y from -3 to 5. Edges are inclusive.
    /// </summary>
    public bool Contains(double x, double y)
    {
        var halfWidth = Width / 2;
        var low = Math.Min(ValueBase, Value);
        var high = Math.Max(ValueBase, Value);
        return x >= Position - halfWidth
            && x <= Position + halfWidth
            && y >= low
            && y <= high;
    }
}

public sealed class PortfolioChartPoint
{
    public PortfolioChartPoint(
        string symbol,
        double x,
        double y,
        ScottPlot.Color plotColor,
        string tooltipText)
    {
        Symbol = symbol;
        X = x;
        Y = y;
        PlotColor = plotColor;
        TooltipText = tooltipText;
    }

    public string Symbol { get; }
    public double X { get; }
    public double Y { get; }
    public ScottPlot.Color PlotColor { get; }
    public string TooltipText { get; }
}

public sealed class PortfolioChartLegendItem
{
    public PortfolioChartLegendItem(string name, ScottPlot.Color plotColor)
    {
        Name = name;
        PlotColor = plotColor;
        // Converts to a WPF brush from the red, green and blue channels only, so any alpha in the
        // plot color is dropped and the brush is opaque.
        DisplayBrush = new SolidColorBrush(Color.FromRgb(plotColor.R, plotColor.G, plotColor.B));
    }

    public string Name { get; }
    public ScottPlot.Color PlotColor { get; }
    public Brush DisplayBrush { get; }
}

public sealed class PortfolioAllocationChartData
{
    public PortfolioAllocationChartData(IReadOnlyList<PortfolioAllocationChartItem> items)
    {
        Items = items;
        // Recomputed from the items themselves, so it matches whatever list the caller passes in.
        TotalValue = items.Sum(item => item.Value);
    }

    public IReadOnlyList<PortfolioAllocationChartItem> Items { get; }
    public decimal TotalValue { get; }
}

public sealed class PortfolioAllocationChartItem
{
    public PortfolioAllocationChartItem(string symbol, decimal value, decimal percentage)
    {
        Symbol = symbol;
        Value = value;
        Percentage = percentage;
        // Percentage is a fraction, and the P2 format scales it by 100, so 0.25 shows as 25.00 %.
        // Currency and percent symbols follow the current culture.
        TooltipText = $"{Symbol}{Environment.NewLine}{Value:C2}{Environment.NewLine}{Percentage:P2} of portfolio";
    }

    public string Symbol { get; }
    public decimal Value { get; }
    public decimal Percentage { get; }
    public string TooltipText { get; }
}

internal static class PortfolioAllocationChartDataBuilder
{
    public static PortfolioAllocationChartData Build(IEnumerable<Position> positions)
    {
        // Drops zero and negative values, then sorts largest first. Equal values fall back to
        // symbol order, ignoring case, so the result is stable.
        var holdings = PortfolioChartDataBuilder.GetHoldings(positions)
            .Where(holding => holding.Value > 0m)
            .OrderByDescending(holding => holding.Value)
            .ThenBy(holding => holding.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var totalValue = holdings.Sum(holding => holding.Value);
        var items = holdings
            .Select(holding => new PortfolioAllocationChartItem(
                holding.Symbol,
                holding.Value,
                totalValue > 0m ? holding.Value / totalValue : 0m))
            .ToList();

        return new PortfolioAllocationChartData(items);
    }

    /// <summary>
    /// Requires a non-null position with a non-blank symbol and strictly positive shares, price and
    /// value. Any zero or negative field rejects it.
    /// </summary>
    internal static bool HasPlottableValue(Position position)
    {
        return position != null
            && !string.IsNullOrWhiteSpace(position.Symbol)
            && position.Shares > 0m
            && position.CurrentPrice > 0m
            && position.Value > 0m;
    }
}
