/*
 * Drives the dividend income chart window by rebuilding DividendChartData from the model's
 * positions over a 30, 90 or 365 day window. When the chart is rebuilt, each series keeps the
 * visibility it had before, matched by name. The selected period and chart type are written to app
 * settings. ChartDataVersion is a redraw counter that is incremented for new data, a chart type
 * change or any series visibility change.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace StockTracker;

public sealed class DividendIncomeChartWindowViewModel : INotifyPropertyChanged
{
  private readonly DataModel model;
  private string selectedTimePeriod;
  private string selectedChartType;
  private DividendChartData chartData;
  private int chartDataVersion;

  public DividendIncomeChartWindowViewModel(DataModel model)
  {
    this.model = model;
    TimePeriods = ["Month", "Quarter", "Year"];
    ChartTypes = ["Points", "Line", "Cumulative Line", "Combined Bars", "Stacked Bars"];
    // Saved options are restored only if they appear in the option list; a saved value such as
    // "Week" falls back to "Month".
    selectedTimePeriod = GetSavedOption(model.AppSettings?.DividendChartTimePeriod, TimePeriods, TimePeriods[0]);
    selectedChartType = GetSavedOption(model.AppSettings?.DividendChartType, ChartTypes, "Stacked Bars");
    RefreshCommand = new SimpleCommand(_ => RefreshChart());
    SelectAllSeriesCommand = new SimpleCommand(_ => SetAllSeriesVisibility(true), _ => ChartData?.Series.Count > 0);
    DeselectAllSeriesCommand = new SimpleCommand(_ => SetAllSeriesVisibility(false), _ => ChartData?.Series.Count > 0);
    RefreshChart();
  }

  public IReadOnlyList<string> TimePeriods { get; }

  public IReadOnlyList<string> ChartTypes { get; }

  public string SelectedTimePeriod
  {
    get => selectedTimePeriod;
    set
    {
      // Changing the period rebuilds the data because the day count changes, while a chart type
      // change at 121 only bumps the version.
      if(selectedTimePeriod == value || string.IsNullOrWhiteSpace(value))
        return;

      selectedTimePeriod = value;
      SaveChartSettings();
      OnPropertyChanged(nameof(SelectedTimePeriod));
      RefreshChart();
    }
  }

  public SimpleCommand RefreshCommand { get; }

  public SimpleCommand SelectAllSeriesCommand { get; }

  public SimpleCommand DeselectAllSeriesCommand { get; }

  public string SelectedChartType
  {
    get => selectedChartType;
    set
    {
      if(selectedChartType == value || string.IsNullOrWhiteSpace(value))
        return;

      selectedChartType = value;
      SaveChartSettings();
      OnPropertyChanged(nameof(SelectedChartType));
      ChartDataVersion++;
    }
  }

  public DividendChartData ChartData
  {
    get => chartData;
    private set
    {
      // Unhooking the old series stops a discarded series from still bumping the version.
      if(chartData != null)
      {
        foreach(DividendChartSeries series in chartData.Series)
          series.PropertyChanged -= Series_PropertyChanged;
      }

      chartData = value;

      if(chartData != null)
      {
        foreach(DividendChartSeries series in chartData.Series)
          series.PropertyChanged += Series_PropertyChanged;
      }

      OnPropertyChanged(nameof(ChartData));
      SelectAllSeriesCommand?.RaiseCanExecuteChanged();
      DeselectAllSeriesCommand?.RaiseCanExecuteChanged();
    }
  }

  public int ChartDataVersion
  {
    get => chartDataVersion;
    private set
    {
      chartDataVersion = value;
      OnPropertyChanged(nameof(ChartDataVersion));
    }
  }

  public bool IsChartEmpty => ChartData == null || ChartData.Series.Count == 0;

  public string EmptyChartText => "No projected dividend payments in this period.";

  public string SummaryText
  {
    get
    {
      if(ChartData == null)
        return string.Empty;

      return $"{ChartData.StartDate:MM/dd/yyyy} - {ChartData.EndDate:MM/dd/yyyy}   Total: {ChartData.TotalDividend:C2}";
    }
  }

  public event PropertyChangedEventHandler PropertyChanged;

  private void RefreshChart()
  {
    // Null on the first build. Names match case-insensitively, so "ABC" keeps the setting of
    // "abc".
    Dictionary<string, bool> previousVisibility = ChartData?.Series.ToDictionary(
      series => series.Name,
      series => series.IsVisible,
      System.StringComparer.OrdinalIgnoreCase);

    DividendChartData newChartData = DividendChartDataBuilder.Build(model.Positions, GetDayCount(SelectedTimePeriod));

    if(previousVisibility != null)
    {
      // Visibility is restored before the new data is assigned, so no handler is hooked yet and
      // these sets raise no version bumps. The single increment comes at 198.
      foreach(DividendChartSeries series in newChartData.Series)
      {
        if(previousVisibility.TryGetValue(series.Name, out bool isVisible))
          series.IsVisible = isVisible;
      }
    }

    ChartData = newChartData;
    // These properties are computed from ChartData, so their change is raised by hand.
    OnPropertyChanged(nameof(IsChartEmpty));
    OnPropertyChanged(nameof(SummaryText));
    ChartDataVersion++;
  }

  private void Series_PropertyChanged(object sender, PropertyChangedEventArgs e)
  {
    if(e.PropertyName == nameof(DividendChartSeries.IsVisible))
      ChartDataVersion++;
  }

  private void SaveChartSettings()
  {
    // Without a settings object, the choices live only in memory.
    if(model.AppSettings == null)
      return;

    model.AppSettings.DividendChartTimePeriod = SelectedTimePeriod;
    model.AppSettings.DividendChartType = SelectedChartType;
    model.AppSettings.WriteSettings();
  }

  private void SetAllSeriesVisibility(bool isVisible)
  {
    if(ChartData == null)
      return;

    // Each series whose flag actually changes also bumps the version through
    // Series_PropertyChanged.
    foreach(DividendChartSeries series in ChartData.Series)
      series.IsVisible = isVisible;

    ChartDataVersion++;
  }

  private static string GetSavedOption(string savedValue, IReadOnlyList<string> options, string fallback)
  {
    if(string.IsNullOrEmpty(savedValue) || !options.Contains(savedValue))
      return fallback;

    return savedValue;
  }

  private static int GetDayCount(string timePeriod)
  {
    // Any value other than "Year" or "Quarter", including "Month", gives 30 days.
    return timePeriod switch
    {
      "Year" => 365,
      "Quarter" => 90,
      _ => 30
    };
  }

  private void OnPropertyChanged(string propertyName)
  {
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
  }
}
