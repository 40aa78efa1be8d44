/*
 * Runs the services against real local HTTP and the file system rather than mocks. The two sharing
 * services are started on the loopback address and then called with HttpClient, with or without
 * the bearer token they hand out. The credential share is checked by decrypting its answer with
 * the key from its pairing payload. The refresh test feeds fixed quotes from two fake providers
 * and an empty credential store. The settings test round-trips through a fresh temporary folder.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using NodaTime;
using Xunit;

namespace StockTracker.Tests;

/// <summary>
/// The app's (002) non-window services: the LAN shares, the market data refresh and the settings file.
/// </summary>
public class AppServicesTests
{
    /// <summary>
    /// This fixed address list is handed to both sharing services in place of looking up the
    /// machine's addresses, so the tests stay on the loopback interface.
    /// </summary>
    private static readonly Func<IReadOnlyList<string>> Loopback = () => new[] { "127.0.0.1" };

    private static HttpClient CreateClient(string baseUrl, string? token)
    {
        // UseProxy = false stops a system proxy from receiving requests meant for the local share.
        // BaseAddress lets the tests request relative paths such as manifest.
        var client = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { BaseAddress = new Uri(baseUrl) };
        // With a null token no Authorization header is sent, which the unauthorized check depends
        // on.
        if (token != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return client;
    }

    [Fact]
    public async Task PortfolioShareServesManifestAndPortfolioOnlyWithToken()
    {
        var positions = new ObservableCollection<Position> { new() { Symbol = "AAA", Shares = 3 } };
        string portfolioJson = JsonSerializer.Serialize(new SavedPositions(new Version(1, 2), positions), SavedPositions.JsonOpts);
        var payload = new PortfolioSharePayload { PortfolioJson = portfolioJson, PortfolioVersion = "1.2", PositionCount = 1 };
        using var service = new PortfolioSharingService(() => payload, Loopback);
        service.Start(0);

        // Without a token even the manifest is refused with 401.
        using var anonymous = CreateClient(service.ShareUrl!, token: null);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("manifest")).StatusCode);

        using var client = CreateClient(service.ShareUrl!, service.Token);
        using var manifest = JsonDocument.Parse(await client.GetStringAsync("manifest"));
        Assert.Equal(1, manifest.RootElement.GetProperty("positionCount").GetInt32());
        Assert.Equal(portfolioJson, await client.GetStringAsync("portfolio"));
        // With a valid token, an unknown path gives 404 rather than 401.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("other")).StatusCode);
    }

    [Fact]
    public async Task CredentialShareServesDecryptableCredentialsOnce()
    {
        var credentials = new ProviderCredentialSet { ProviderId = "financial-modeling-prep", Values = { ["ApiKey"] = "secret-key" } };
        var provider = new ProviderCredentialShareProvider { ProviderId = credentials.ProviderId, DisplayName = "FMP" };
        using var service = new ProviderCredentialSharingService(new[] { provider }, new[] { credentials }, Loopback);
        service.Start();

        using var pairing = JsonDocument.Parse(service.PairingPayload);
        // The client is built only from what the pairing JSON carries: shareUrl, token and, below,
        // the base64 key.
        using var client = CreateClient(pairing.RootElement.GetProperty("shareUrl").GetString()!, pairing.RootElement.GetProperty("token").GetString());
        using var response = JsonDocument.Parse(await client.GetStringAsync("credentials"));
        byte[] Read(string name) => Convert.FromBase64String(response.RootElement.GetProperty(name).GetString()!);
        byte[] ciphertext = Read("ciphertext");
        var plaintext = new byte[ciphertext.Length];
        // AesGcm takes the key from the pairing payload and a 16-byte tag. Decrypt throws when the
        // key, nonce, tag or ciphertext do not match, so reaching the asserts proves the payload
        // key opens the served bytes.
        using (var aesGcm = new AesGcm(Convert.FromBase64String(pairing.RootElement.GetProperty("key").GetString()!), 16))
        {
            aesGcm.Decrypt(Read("nonce"), ciphertext, Read("tag"), plaintext);
        }

        using var backup = JsonDocument.Parse(plaintext);
        // The decrypted backup holds a providers array whose Values keep the dictionary keys as
        // saved, here ApiKey.
        Assert.Equal("secret-key", backup.RootElement.GetProperty("providers")[0].GetProperty("Values").GetProperty("ApiKey").GetString());
        // A second request gets 410 Gone, so the credentials are served only once.
        Assert.Equal(HttpStatusCode.Gone, (await client.GetAsync("credentials")).StatusCode);
    }

    /// <summary>
    /// Returns the same fixed dictionary whatever positions or credentials it is given, so every
    /// quote it holds reaches the refresh service.
    /// </summary>
    private sealed class TestQuoteProvider(Dictionary<string, Quote> quotes) : IQuoteProvider
    {
        public string ProviderId => "test";
        public string DisplayName => "Test";
        public string ToolTip => string.Empty;
        public string Description => string.Empty;
        public ProviderCredentialSchema CredentialSchema => ProviderCredentialSchema.None(ProviderId);

        public Task<Dictionary<string, Quote>> GetQuotes(ObservableCollection<Position> positions, ProviderCredentialSet credentials) =>
            Task.FromResult(quotes);
    }

    /// <summary>
    /// Hands out an empty set for any provider, stores nothing and reports no credentials.
    /// </summary>
    private sealed class EmptyCredentialStore : IProviderCredentialStore
    {
        public Task<ProviderCredentialSet> GetAsync(string providerId) => Task.FromResult(new ProviderCredentialSet { ProviderId = providerId });
        public Task SaveAsync(ProviderCredentialSet credentials) => Task.CompletedTask;
        public Task DeleteAsync(string providerId) => Task.CompletedTask;
        public Task<bool> HasCredentialsAsync(string providerId) => Task.FromResult(false);
    }

    [Fact]
    public async Task MarketDataRefreshAppliesQuotesAndRecordsDuplicatesAndMissingSymbols()
    {
        var stock = new Position { Symbol = "AAA", DividendSchedule = DividendPaymentSchedule.Quarterly, DividendDate = new LocalDate(2025, 2, 10) };
        var monthly = new Position { Symbol = "SWVXX", DividendSchedule = DividendPaymentSchedule.Monthly, DividendDate = new LocalDate(2025, 2, 10) };
        var crypto = new Position { Symbol = "BTC", QuoteType = QuoteProviderType.Crypto };
        var missing = new Position { Symbol = "ZZZ" };
        // BTC is in both providers' dictionaries and ZZZ is in neither. The asserts below rest on
        // that.
        var stockProvider = new TestQuoteProvider(new()
        {
            ["AAA"] = new Quote(10m, 9m) { dividendDate = new LocalDate(2025, 8, 31) },
            ["SWVXX"] = new Quote(1m, 1m) { dividendDate = new LocalDate(2025, 5, 30) },
            ["BTC"] = new Quote(1m, 1m)
        });
        var cryptoProvider = new TestQuoteProvider(new() { ["BTC"] = new Quote(50000m, 49000m) });

        MarketDataRefreshResult result = await new MarketDataRefreshService().RefreshAsync(
            new ObservableCollection<Position> { stock, monthly, crypto, missing }, stockProvider, cryptoProvider, new EmptyCredentialStore());

        Assert.Equal((10m, 9m), (stock.CurrentPrice, stock.PreviousClose));
        // The quote's day is kept in a month of the position's cycle, never cut to a short month's.
        Assert.Equal((31, QuarterMonth.Second), (stock.DividendDay, stock.DividendQuarterMonth));
        // The monthly position keeps the quote's day 30, yet the expected month is January,
        // neither the quote's May nor the old anchor's February.
        Assert.Equal(new LocalDate(2025, 1, 30), monthly.DividendDate);
        // BTC, returned by both providers, is the only duplicate. The crypto provider's price is
        // not asserted here.
        Assert.Equal(new[] { "BTC" }, result.DuplicateSymbols);
        Assert.Equal(new[] { "ZZZ" }, result.MissingSymbols);
        Assert.Empty(result.ProviderFailures);
    }

    [Fact]
    public void SettingsSurviveWriteAndRead()
    {
        // Nothing creates this unique folder before the write, so the first read returns null for
        // a missing file, and WriteSettings has to create the folder itself.
        string path = Path.Combine(Path.GetTempPath(), $"stocktracker-settings-{Guid.NewGuid():N}", "settings.json");
        Assert.Null(StockTrackerSettings.ReadSettings(path));
        var settings = new StockTrackerSettings { LastOpenedPositionsFile = "positions.json", MainWinTop = 12, ShowStatusArea = false };
        settings.WriteSettings(path);

        StockTrackerSettings read = StockTrackerSettings.ReadSettings(path)!;
        read.SkippedAvailableVersion = "2.0.0.0";
        // The parameterless overload writes back to the path the settings were read from; the
        // reread shows the skipped version kept.
        read.WriteSettings();
        StockTrackerSettings reread = StockTrackerSettings.ReadSettings(path)!;
        Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);

        Assert.Equal(("positions.json", 12d, false, "2.0.0.0"), (reread.LastOpenedPositionsFile, reread.MainWinTop, reread.ShowStatusArea, reread.SkippedAvailableVersion));
        // StartTime set when settings was created comes back unchanged after two writes.
        Assert.Equal(settings.StartTime, reread.StartTime);
    }
}
