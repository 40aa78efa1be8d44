/*
 * A single chart series of dividend values, with its display name, value array, points, plot color
 * and payment lists keyed by integer. It also holds a visibility flag that notifies listeners only
 * when the flag actually changes.
 */
using System.Collections.Generic;
using ScottPlot;
using System.ComponentModel;

namespace StockTracker;

public sealed class DividendChartSeries : INotifyPropertyChanged
{
  private bool isVisible = true;

  internal DividendChartSeries(string name,
                               double[] values,
                               IReadOnlyList<DividendChartPoint> points,
                               bool isTotal,
                               Color plotColor,
                               IReadOnlyDictionary<int, List<DividendChartPayment>> paymentsByDay)
  {
    Name = name;
    Values = values;
    Points = points;
    IsTotal = isTotal;
    PlotColor = plotColor;
    // The WPF brush is built from only the red, green and blue of the plot color, so any alpha in
    // that color is dropped and the swatch is opaque.
    DisplayBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(plotColor.R, plotColor.G, plotColor.B));
    PaymentsByDay = paymentsByDay;
  }

  public string Name { get; }

  public double[] Values { get; }

  public IReadOnlyList<DividendChartPoint> Points { get; }

  public bool IsTotal { get; }

  public Color PlotColor { get; }

  public System.Windows.Media.Brush DisplayBrush { get; }

  internal IReadOnlyDictionary<int, List<DividendChartPayment>> PaymentsByDay { get; }

  public bool IsVisible
  {
    get => isVisible;
    set
    {
      // Skipping unchanged values keeps listeners from reacting to no-op sets, such as the view
      // model bumping its ChartDataVersion.
      if(isVisible == value)
        return;

      isVisible = value;
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
    }
  }

  public event PropertyChangedEventHandler PropertyChanged;
}
