using System.Net;

namespace StockTracker;

/// <summary>
/// Builds dividend pay-date search queries.
/// </summary>
public static class DividendPayDateSearchQuery
{
    /// <summary>
    /// Builds a Google search URL for a symbol's dividend pay date.
    /// </summary>
    public static string BuildGoogleSearchUrl(string symbol)
    {
        // Encoding handles symbols containing spaces or punctuation; the space in " dividend info"
        // becomes "+".
        string query = WebUtility.UrlEncode(symbol + " dividend info");
        return "https://www.google.com/search?q=" + query;
    }

    /// <summary>
    /// Builds the search URL used by automated dividend pay-date lookup.
    /// </summary>
    public static string BuildAutomatedSearchUrl(string symbol)
    {
        // The automated lookup uses the same URL as the manual search.
        return BuildGoogleSearchUrl(symbol);
    }
}
