using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StockTracker;

/// <summary>
/// Saves and loads portfolio files through <see cref="SavedPositions"/>.
/// </summary>
public sealed class PortfolioFileService : IPortfolioFileService
{
    public void Save(string path, Version version, ObservableCollection<Position> positions)
    {
        new SavedPositions(version, positions).Save(path);
    }

    public PortfolioFileLoadResult Load(string path, Version runningVersion)
    {
        var document = JsonNode.Parse(File.ReadAllText(path));
        var migrated = MigrateLegacySchema(document);
        var saved = document.Deserialize<SavedPositions>(SavedPositions.JsonOpts)
                    ?? throw new InvalidDataException($"Unable to load saved positions from '{path}'.");
        if (migrated)
        {
            saved.Version = runningVersion;
            saved.Save(path);
        }

        return new PortfolioFileLoadResult(saved.Positions, migrated);
    }

    /// <summary>
    /// The legacy schema named quote types after their providers ("Yahoo", "Coinbase") and stored a
    /// dividend as a day of the month plus a month of the quarter. Such a file is rewritten in the
    /// current form, stamped with the running version; a current file is left untouched.
    /// </summary>
    private static bool MigrateLegacySchema(JsonNode document)
    {
        var migrated = false;

        foreach (var item in (document?["Positions"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var quoteType = item["QuoteType"]?.ToString();
            if (quoteType is "Yahoo" or "Coinbase")
            {
                item["QuoteType"] = (quoteType == "Coinbase" ? QuoteProviderType.Crypto : QuoteProviderType.Stock).ToString();
                migrated = true;
            }

            // Position's own setters place the day in that month of the current quarter, the month
            // first so that the day is clamped to the right month's length.
            if (item.Remove("DividendQuarterMonth", out var quarterMonth) | item.Remove("DividendDay", out var day))
            {
                var position = new Position();
                position.DividendQuarterMonth = quarterMonth is null ? QuarterMonth.First : Enum.Parse<QuarterMonth>(quarterMonth.ToString());
                position.DividendDay = day is null ? 1 : day.GetValue<int>();
                item["DividendDate"] = JsonSerializer.SerializeToNode(position.DividendDate, SavedPositions.JsonOpts);
                migrated = true;
            }
        }

        return migrated;
    }
}
