namespace StockTracker;

/// <summary>
/// Posts usage events (for example "Launch") to the metrics service.
/// </summary>
public interface IMetricsClient
{
    Task PostEvent(string name);
}
