using System.Collections.ObjectModel;

namespace StockTracker;

/// <summary>
/// Fetches quotes for the positions from the stock and crypto providers and applies them.
/// </summary>
internal interface IMarketDataRefreshService
{
    Task<MarketDataRefreshResult> RefreshAsync(
        ObservableCollection<Position> positions,
        IQuoteProvider stockQuoteProvider,
        IQuoteProvider cryptoQuoteProvider,
        IProviderCredentialStore credentialStore,
        Action<string>? logMessage = null);
}
