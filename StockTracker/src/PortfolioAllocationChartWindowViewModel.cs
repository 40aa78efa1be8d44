/*
 * Backs a chart window with a fixed list of chart kinds. It rebuilds chart data from the model's
 * positions when the selection changes or the refresh command runs, and raises change
 * notifications so bound views follow. Construction builds the first chart for the first kind.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace StockTracker
{
    public sealed class PortfolioAllocationChartWindowViewModel : INotifyPropertyChanged
    {
        private readonly DataModel model;
        private string selectedChartType;
        private PortfolioChartData chartData;
        private int chartDataVersion;

        public PortfolioAllocationChartWindowViewModel(DataModel model)
        {
            this.model = model;
            ChartTypes = new[]
            {
                "Portfolio Allocation",
                "Cost Basis vs Current Value",
                "Unrealized Gain/Loss",
                "Today's Movers",
                "Dividend Income Weight vs Portfolio Weight",
                "Yield by Holding",
                "Yield on Cost by Holding",
                "Current Yield vs Yield on Cost",
                "Income Efficiency Scatter"
            };

            // Sets the field rather than the property, so no notification or rebuild happens here.
            // The explicit RefreshChart call below builds the initial chart.
            selectedChartType = ChartTypes[0];
            RefreshCommand = new SimpleCommand(_ => RefreshChart(), null);
            RefreshChart();
        }

        public IReadOnlyList<string> ChartTypes { get; }

        public SimpleCommand RefreshCommand { get; }

        public string SelectedChartType
        {
            get => selectedChartType;
            set
            {
                // Null, blank or unchanged values are ignored, so re-selecting the current kind
                // does not rebuild. RefreshCommand covers that case.
                if (string.IsNullOrWhiteSpace(value) || selectedChartType == value)
                {
                    return;
                }

                selectedChartType = value;
                OnPropertyChanged(nameof(SelectedChartType));
                RefreshChart();
            }
        }

        public PortfolioChartData ChartData
        {
            get => chartData;
            private set
            {
                chartData = value;
                OnPropertyChanged(nameof(ChartData));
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

        /// <summary>
        /// A null ChartData counts as empty, just like data flagged as empty.
        /// </summary>
        public bool IsChartEmpty => ChartData == null || ChartData.IsEmpty;

        public string EmptyChartText => ChartData?.EmptyText ?? string.Empty;

        public string SummaryText => ChartData?.SummaryText ?? string.Empty;

        private void RefreshChart()
        {
            ChartData = PortfolioChartDataBuilder.Build(model.Positions, SelectedChartType);
            // These three derived properties have no setters, so they are announced by hand after
            // each rebuild.
            OnPropertyChanged(nameof(IsChartEmpty));
            OnPropertyChanged(nameof(EmptyChartText));
            OnPropertyChanged(nameof(SummaryText));
            // Incremented last, so listeners of this counter are notified only after the new data
            // and texts were announced. It changes on every rebuild, even if the built data looks
            // identical.
            ChartDataVersion++;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
