using System.IO;

namespace StockTracker;

/// <summary>
/// Provides help document locations for the currently configured release environment.
/// </summary>
internal static class HelpDocumentation
{
    /// <summary>
    /// Gets the local copy of the help document installed with the desktop app.
    /// </summary>
    public static string HelpDocumentPath => Path.Combine(AppContext.BaseDirectory, "docs", "index.html");

    /// <summary>
    /// Gets the local copy of the brokerage export help document installed with the desktop app.
    /// </summary>
    public static string BrokerageExportHelpDocumentUri => Path.Combine(AppContext.BaseDirectory, "docs", "brokerage-export.html");

    /// <summary>
    /// Gets the local copy of the dividend investing help document installed with the desktop app.
    /// </summary>
    public static string DividendInvestingHelpDocumentUri => Path.Combine(AppContext.BaseDirectory, "docs", "dividend-investing.html");

    /// <summary>
    /// Gets the changes document URL for the current release channel.
    /// </summary>
    public static string VersionChangesDocumentUri => App.ReleaseEnvironment.ChangesUrl;
}
