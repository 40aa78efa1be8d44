using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ScottPlot;
using ScottPlot.Plottables;

namespace StockTracker;

/// <summary>
/// Non-modal chart of projected dividend payments. The plot is redrawn from the view model's
/// ChartData whenever ChartDataVersion changes, in the chosen chart type.
/// </summary>
public partial class DividendIncomeChartWindow : Window
{
    /// <summary>
    /// Days are one unit apart on the date axis, so bars leave a gap between neighbouring days.
    /// </summary>
    private const double BarWidth = 0.8;

    private readonly DividendIncomeChartWindowViewModel viewModel;

    /// <summary>
    /// What the last drawing can be hovered: bar blocks for the bar charts, otherwise one
    /// location per payment day of each drawn series.
    /// </summary>
    private IReadOnlyList<StackedBarSegment> hoverBars = [];
    private readonly List<(Coordinates Location, string Text)> hoverPoints = [];

    public DividendIncomeChartWindow(DividendIncomeChartWindowViewModel viewModel)
    {
        InitializeComponent();

        this.viewModel = viewModel;
        DataContext = viewModel;
        DividendPlot.Plot.Axes.DateTimeTicksBottom();
        // Removed in OnClosed, so the view model does not keep the closed window alive.
        viewModel.PropertyChanged += ViewModel_PropertyChanged;
        RefreshPlot();
    }

    private void Window_SourceInitialized(object sender, EventArgs e)
    {
        NativeWindowTheme.UseDarkTitleBar(this);
    }

    protected override void OnClosed(EventArgs e)
    {
        viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        base.OnClosed(e);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DividendIncomeChartWindowViewModel.ChartDataVersion))
            RefreshPlot();
    }

    private void RefreshPlot()
    {
        var plot = DividendPlot.Plot;
        plot.Clear();
        hoverBars = [];
        hoverPoints.Clear();

        var chartData = viewModel.ChartData;
        if (chartData != null)
        {
            var visibleSeries = chartData.Series.Where(series => series.IsVisible).ToList();
            switch (viewModel.SelectedChartType)
            {
                case "Stacked Bars":
                    // The total series is left out of the stack by the builder.
                    hoverBars = DividendChartDataBuilder.BuildStackedBarSegments(chartData, BarWidth);
                    RenderBars(plot, hoverBars);
                    break;
                case "Combined Bars":
                    hoverBars = BuildCombinedBarSegments(visibleSeries);
                    RenderBars(plot, hoverBars);
                    break;
                default:
                    foreach (var series in visibleSeries)
                        RenderSeries(plot, chartData, series, viewModel.SelectedChartType);
                    break;
            }
        }

        plot.YLabel("Dividend income");
        PortfolioAllocationChartWindow.ApplyPlotTheme(plot);
        plot.Axes.AutoScale();
        // Bars stand on zero, so only the top gets extra room.
        plot.Axes.Margins(0.03, 0.03, 0, 0.15);
        // The series list beside the chart is the legend.
        plot.HideLegend();
        DividendPlot.Refresh();
    }

    /// <summary>
    /// The visible series paying on a day, the total among them, stand side by side on zero and
    /// share that day's width in series order.
    /// </summary>
    private static List<StackedBarSegment> BuildCombinedBarSegments(IEnumerable<DividendChartSeries> visibleSeries)
    {
        var segments = new List<StackedBarSegment>();
        var paymentsByDay = visibleSeries
            .SelectMany(series => series.Points.Select(point => (Series: series, Point: point)))
            .GroupBy(payment => payment.Point.DayIndex);

        foreach (var day in paymentsByDay)
        {
            var payments = day.ToList();
            double width = BarWidth / payments.Count;
            for (int i = 0; i < payments.Count; i++)
            {
                var (series, point) = payments[i];
                double center = point.DayNumber - BarWidth / 2d + width * (i + 0.5d);
                segments.Add(new StackedBarSegment(series, point, center, 0d, point.Amount, width));
            }
        }

        return segments;
    }

    private static void RenderBars(Plot plot, IEnumerable<StackedBarSegment> segments)
    {
        foreach (var segment in segments)
        {
            plot.Add.Bar(new Bar
            {
                Position = segment.DayNumber,
                ValueBase = segment.ValueBase,
                Value = segment.Value,
                Size = segment.Width,
                FillColor = segment.Series.PlotColor,
                LineColor = segment.Series.PlotColor.Darken(0.35),
                LineWidth = 1
            });
        }
    }

    /// <summary>
    /// Points marks the payment days only; Line runs through every day of the period, and
    /// Cumulative Line adds each day to the ones before it.
    /// </summary>
    private void RenderSeries(Plot plot, DividendChartData data, DividendChartSeries series, string chartType)
    {
        double[] values = chartType == "Cumulative Line" ? RunningTotals(series.Values) : series.Values;
        Scatter scatter;
        if (chartType == "Points")
        {
            scatter = plot.Add.Scatter(
                series.Points.Select(point => point.DayNumber).ToArray(),
                series.Points.Select(point => point.Amount).ToArray());
            scatter.LineWidth = 0;
            scatter.MarkerSize = 8;
        }
        else
        {
            scatter = plot.Add.Scatter(data.DayNumbers, values);
            scatter.LineWidth = 2;
            scatter.MarkerSize = 0;
        }

        scatter.Color = series.PlotColor;
        foreach (var point in series.Points)
            hoverPoints.Add((new Coordinates(point.DayNumber, values[point.DayIndex]), point.TooltipText));
    }

    private static double[] RunningTotals(double[] values)
    {
        var totals = new double[values.Length];
        double running = 0d;
        for (int i = 0; i < values.Length; i++)
        {
            running += values[i];
            totals[i] = running;
        }

        return totals;
    }

    /// <summary>
    /// The popup follows the cursor, 14 px below right of it; as a popup it is kept on the screen
    /// by WPF.
    /// </summary>
    private void DividendPlot_MouseMove(object sender, MouseEventArgs e)
    {
        var text = FindHoverText(e);
        HoverPopup.IsOpen = text != null;
        if (text == null)
            return;

        var cursor = e.GetPosition(DividendPlot);
        HoverText.Text = text;
        HoverPopup.HorizontalOffset = cursor.X + 14;
        HoverPopup.VerticalOffset = cursor.Y + 14;
    }

    private void DividendPlot_MouseLeave(object sender, MouseEventArgs e)
    {
        HoverPopup.IsOpen = false;
    }

    /// <summary>
    /// A bar is hit inside its block; a point within 30 screen pixels of the cursor, the nearest
    /// one winning.
    /// </summary>
    private string? FindHoverText(MouseEventArgs e)
    {
        var plot = DividendPlot.Plot;
        var mousePixel = DividendPlot.GetPlotPixelPosition(e);

        if (hoverBars.Count > 0)
        {
            var coordinates = plot.GetCoordinates(mousePixel, plot.Axes.Bottom, plot.Axes.Left);
            return hoverBars.FirstOrDefault(segment => segment.Contains(coordinates.X, coordinates.Y))?.Point.TooltipText;
        }

        string? match = null;
        var bestDistanceSquared = 30d * 30d;
        foreach (var (location, text) in hoverPoints)
        {
            var pixel = plot.GetPixel(location);
            var distanceSquared = (pixel.X - mousePixel.X) * (pixel.X - mousePixel.X) + (pixel.Y - mousePixel.Y) * (pixel.Y - mousePixel.Y);
            if (distanceSquared <= bestDistanceSquared)
            {
                bestDistanceSquared = distanceSquared;
                match = text;
            }
        }

        return match;
    }
}
