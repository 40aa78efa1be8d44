namespace StockTracker;

/// <summary>
/// Kind of message AppMessageWindow shows; it picks the window's icon and accent.
/// </summary>
public enum AppMessageType
{
    Information,
    Error,
    Question
}
