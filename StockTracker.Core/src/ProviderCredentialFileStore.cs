/*
 * Keeps a dictionary of credential sets, keyed by provider id, in one indented JSON file. Every
 * public call reads the whole file again, and every change writes the whole dictionary back, so
 * nothing is cached. A second instance on the same folder therefore sees earlier saves and deletes
 * at once.
 */
using System.IO;
using System.Text.Json;

namespace StockTracker;

/// <summary>
/// Keeps one credential set per provider id in provider-credentials.json in the app's data folder.
/// </summary>
public sealed class ProviderCredentialFileStore : IProviderCredentialStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string filePath;

    public ProviderCredentialFileStore(string dataFolder)
    {
        filePath = Path.Combine(dataFolder, "provider-credentials.json");
    }

    /// <summary>
    /// Returns null when nothing is saved for the provider.
    /// </summary>
    public async Task<ProviderCredentialSet> GetAsync(string providerId)
    {
        var credentials = await ReadAllAsync();
        return credentials.TryGetValue(providerId, out var set) ? set : null;
    }

    public async Task SaveAsync(ProviderCredentialSet credentials)
    {
        var all = await ReadAllAsync();
        // The indexer replaces any earlier set with the same ProviderId, so saving twice keeps
        // only the last one.
        all[credentials.ProviderId] = credentials;
        await WriteAllAsync(all);
    }

    public async Task DeleteAsync(string providerId)
    {
        var all = await ReadAllAsync();
        // The file is rewritten only when something was removed, so deleting an unknown id never
        // creates or touches it.
        if (all.Remove(providerId))
        {
            await WriteAllAsync(all);
        }
    }

    public async Task<bool> HasCredentialsAsync(string providerId)
    {
        var credentials = await GetAsync(providerId);
        // A missing set gives null, and null == true is false; otherwise at least one key must
        // pass the set's HasValue.
        return credentials?.Values.Keys.Any(credentials.HasValue) == true;
    }

    private async Task<Dictionary<string, ProviderCredentialSet>> ReadAllAsync()
    {
        // A missing file reads as an empty dictionary, and the first save creates it.
        if (!File.Exists(filePath))
        {
            return new Dictionary<string, ProviderCredentialSet>();
        }

        await using var stream = File.OpenRead(filePath);
        // The deserialized dictionary uses the default ordinal, case-sensitive key comparer, so
        // ids that differ only in case are kept apart. A JSON null becomes an empty dictionary.
        return await JsonSerializer.DeserializeAsync<Dictionary<string, ProviderCredentialSet>>(stream, JsonOptions)
            ?? new Dictionary<string, ProviderCredentialSet>();
    }

    private async Task WriteAllAsync(Dictionary<string, ProviderCredentialSet> credentials)
    {
        // Creates the data folder on the first write. File.Create truncates, so the old content is
        // fully replaced.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        await using var stream = File.Create(filePath);
        await JsonSerializer.SerializeAsync(stream, credentials, JsonOptions);
    }
}
