namespace StockTracker;

/// <summary>
/// Shares the portfolio with the phone app over the LAN. Url and token are null before Start.
/// </summary>
internal interface IPortfolioSharingService : IDisposable
{
    bool IsRunning { get; }
    string? ShareUrl { get; }
    IReadOnlyList<string> ShareUrls { get; }
    string? Token { get; }
    string? PairingPayload { get; }
    void Start();
    void Stop();
}
