/*
 * Declares a quote source with its identity, display text and credential schema, which fetches
 * string-keyed quotes for positions asynchronously.
 */
using System.Collections.ObjectModel;

namespace StockTracker;

public interface IQuoteProvider
{
    string ProviderId { get; }
    string DisplayName { get; }
    string ToolTip { get; }
    string Description { get; }
    ProviderCredentialSchema CredentialSchema { get; }

    Task<Dictionary<string, Quote>> GetQuotes(ObservableCollection<Position> positions, ProviderCredentialSet credentials);
}
