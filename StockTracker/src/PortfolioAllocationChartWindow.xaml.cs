/*
 * Shows the view model's chart data in a ScottPlot control as bars or a scatter, and redraws
 * whenever ChartDataVersion changes. The subscription is made in the constructor and removed in
 * OnClosed so the view model does not hold the closed window. Mouse moves look up the hovered bar
 * or point and place a tooltip canvas element next to the cursor, flipped so it stays inside the
 * plot.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ScottPlot;
using ScottPlot.WPF;
using Color = ScottPlot.Color;
using Point = System.Windows.Point;

namespace StockTracker;

/// <summary>
/// Interaction logic for PortfolioAllocationChartWindow.xaml
/// </summary>
public partial class PortfolioAllocationChartWindow : Window
{
    private readonly PortfolioAllocationChartWindowViewModel viewModel;

    public PortfolioAllocationChartWindow(PortfolioAllocationChartWindowViewModel viewModel)
    {
        InitializeComponent();

        this.viewModel = viewModel;
        this.DataContext = viewModel;
        viewModel.PropertyChanged += ViewModel_PropertyChanged;
        // Draws once immediately, because no change notification has arrived yet.
        RefreshPlot();
    }

    private void Window_SourceInitialized(object sender, EventArgs e)
    {
        NativeWindowTheme.UseDarkTitleBar(this);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        base.OnClosed(e);
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PortfolioAllocationChartWindowViewModel.ChartDataVersion))
            RefreshPlot();
    }

    private void RefreshPlot()
    {
        var plot = PortfolioPlot.Plot;
        plot.Clear();
        // Clear keeps a bar chart's symbol ticks, so the bottom axis goes back to numeric ticks until
        // RenderBars sets the new symbols.
        plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericAutomatic();

        // The order matters: labels and series go first, then the theme, then autoscaling, so the
        // axis limits fit the series just added.
        var chartData = viewModel.ChartData;
        ConfigurePlot(plot, chartData);

        if (chartData.IsScatter)
            RenderScatter(plot, chartData);
        else
            RenderBars(plot, chartData);

        ApplyPlotTheme(plot);
        plot.Axes.AutoScale();
        // Adds 5% padding on the left and right, none at the bottom, and 18% at the top, leaving
        // room above the tallest bar.
        plot.Axes.Margins(0.05, 0.05, 0, 0.18);
        plot.HideLegend();
        PortfolioPlot.Refresh();
    }

    private static void RenderBars(Plot plot, PortfolioChartData data)
    {
        foreach (var item in data.Bars)
        {
            var bar = new Bar
            {
                Position = item.Position,
                ValueBase = item.ValueBase,
                Value = item.Value,
                Size = item.Width,
                FillColor = item.PlotColor,
                LineColor = item.PlotColor.Darken(0.35),
                LineWidth = 1
            };

            plot.Add.Bar(bar);
        }

        if (data.Symbols.Count > 0)
        {
            // Tick i is placed at x = i, so symbol i labels the bar whose Position is i.
            var positions = Enumerable.Range(0, data.Symbols.Count).Select(index => (double)index).ToArray();
            plot.Axes.Bottom.SetTicks(positions, data.Symbols.ToArray());
        }
    }

    private static void RenderScatter(Plot plot, PortfolioChartData data)
    {
        if (data.Points.Count == 0)
            return;

        var scatter = plot.Add.Scatter(
            data.Points.Select(point => point.X).ToArray(),
            data.Points.Select(point => point.Y).ToArray());
        // One series for all points, colored by the first point. Line width 0 leaves markers only.
        scatter.Color = data.Points[0].PlotColor;
        scatter.LineWidth = 0;
        scatter.MarkerSize = 8;
    }

    private static void ConfigurePlot(
        Plot plot,
        PortfolioChartData data)
    {
        plot.Title(data.Title);
        plot.XLabel(data.XLabel);
        plot.YLabel(data.YLabel);
    }

    internal static void ApplyPlotTheme(Plot plot)
    {
        var text = Color.FromHex("#E5E7EB");
        var axis = Color.FromHex("#AAB6C8");

        plot.FigureBackground.Color = Color.FromHex("#182235");
        plot.DataBackground.Color = Color.FromHex("#0F172A");
        plot.Axes.Color(axis);
        plot.Grid.MajorLineColor = Color.FromHex("#334155");

        plot.Axes.Title.Label.ForeColor = text;
        plot.Axes.Bottom.Label.ForeColor = text;
        plot.Axes.Left.Label.ForeColor = text;

        plot.Axes.Bottom.TickLabelStyle.ForeColor = axis;
        plot.Axes.Left.TickLabelStyle.ForeColor = axis;
    }

    private void PortfolioPlot_MouseMove(object sender, MouseEventArgs e)
    {
        var hoverText = FindHoverText(e);

        if (hoverText == null)
        {
            PointHoverPopup.Visibility = Visibility.Collapsed;
            return;
        }

        var mousePosition = e.GetPosition(PortfolioPlot);
        PointHoverText.Text = hoverText;
        // Measures with a width limit of 320 so long tooltips wrap before the size is used for
        // placement.
        PointHoverPopup.Measure(new System.Windows.Size(320, double.PositiveInfinity));

        var desiredSize = PointHoverPopup.DesiredSize;
        var left = mousePosition.X + 14;
        var top = mousePosition.Y + 14;

        // Flips to the other side of the cursor when the 14-pixel offset would cross a 4-pixel
        // inner margin. Example: mouse x 500, popup 200 wide, plot 650 wide: 514 + 200 exceeds
        // 646, so left becomes 500 - 200 - 14 = 286.
        if (left + desiredSize.Width > PortfolioPlot.ActualWidth - 4)
            left = mousePosition.X - desiredSize.Width - 14;

        if (top + desiredSize.Height > PortfolioPlot.ActualHeight - 4)
            top = mousePosition.Y - desiredSize.Height - 14;

        // Clamps to 4 so a flipped popup near the top or left edge is not pushed outside the plot.
        Canvas.SetLeft(PointHoverPopup, Math.Max(4, left));
        Canvas.SetTop(PointHoverPopup, Math.Max(4, top));
        PointHoverPopup.Visibility = Visibility.Visible;
    }

    private void PortfolioPlot_MouseLeave(object sender, MouseEventArgs e)
    {
        PointHoverPopup.Visibility = Visibility.Collapsed;
    }

    private string? FindHoverText(MouseEventArgs e)
    {
        var chartData = viewModel.ChartData;
        var mousePixel = PortfolioPlot.GetPlotPixelPosition(e);

        if (chartData.IsScatter)
            return FindNearestPoint(mousePixel, chartData.Points)?.TooltipText;

        var coordinates = PortfolioPlot.Plot.GetCoordinates(
            mousePixel,
            PortfolioPlot.Plot.Axes.Bottom,
            PortfolioPlot.Plot.Axes.Left);

        // LastOrDefault picks the bar added last, which is drawn on top when bars overlap.
        return chartData.Bars.LastOrDefault(bar => bar.Contains(coordinates.X, coordinates.Y))?.TooltipText;
    }

    private PortfolioChartPoint? FindNearestPoint(Pixel mousePixel, IReadOnlyList<PortfolioChartPoint> points)
    {
        PortfolioChartPoint? match = null;
        var bestDistanceSquared = double.MaxValue;

        foreach (var point in points)
        {
            var candidate = PortfolioPlot.Plot.GetPixel(new Coordinates(point.X, point.Y));
            var dx = candidate.X - mousePixel.X;
            var dy = candidate.Y - mousePixel.Y;
            var distanceSquared = dx * dx + dy * dy;

            if (distanceSquared < bestDistanceSquared)
            {
                bestDistanceSquared = distanceSquared;
                match = point;
            }
        }

        // Only a point within 30 pixels (900 squared) counts. The strict comparison above keeps
        // the earlier of two equally close points. An empty list leaves the distance at MaxValue
        // and returns null.
        return bestDistanceSquared <= 30 * 30 ? match : null;
    }
}
