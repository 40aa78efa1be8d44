/*
 * Tests the quote providers against a LoopbackServer and tests how the release environment is
 * chosen. Each provider reads its server's base URL from an environment variable. These variables
 * belong to the whole process, so every test sets them through WithVariable, which puts the
 * previous value back afterwards. The class also joins a collection with parallelization turned
 * off, so no other test runs while a variable is changed. The server's recorded requests let each
 * test check the path, query and headers that were sent, or check that nothing was sent.
 */
using System.Collections.ObjectModel;
using Shared;
using Xunit;

namespace StockTracker.Tests;

/// <summary>
/// Tests that set process environment variables share this collection, which runs on its own.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class ProcessEnvironmentCollection
{
    /// <summary>
    /// One constant names the collection in both the definition and the Collection attribute, so
    /// the two always match.
    /// </summary>
    public const string Name = "Process environment";
}

/// <summary>
/// Tests of the quote providers through the stand-in packages against a 127.0.0.1 server, and of
/// the release environment selection.
/// </summary>
[Collection(ProcessEnvironmentCollection.Name)]
public class ProviderStubTests
{
    /// <summary>
    /// The previous value is restored in finally even when the action throws; a null value, or a
    /// null previous value, removes the variable.
    /// </summary>
    private static async Task WithVariable(string name, string? value, Func<Task> action)
    {
        var previous = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
        try
        {
            await action();
        }
        finally
        {
            Environment.SetEnvironmentVariable(name, previous);
        }
    }

    /// <summary>
    /// Positions get only a Symbol, which is all the providers are given here.
    /// </summary>
    private static ObservableCollection<Position> Holdings(params string[] symbols) =>
        new(symbols.Select(symbol => new Position { Symbol = symbol }));

    [Fact]
    public async Task Yahoo_ReturnsQuotesOfKnownSymbols()
    {
        // The reply has MSFT and SWVXX but nothing for NOPE; SWVXX is a MONEYMARKET entry.
        using var server = new LoopbackServer(_ => (200,
            "{\"quoteResponse\":{\"result\":["
            + "{\"symbol\":\"MSFT\",\"regularMarketPrice\":410.5,\"regularMarketPreviousClose\":400.25,\"quoteType\":\"EQUITY\",\"dividendDate\":1741867200},"
            + "{\"symbol\":\"SWVXX\",\"regularMarketPrice\":1,\"regularMarketPreviousClose\":0.99,\"quoteType\":\"MONEYMARKET\"}]}}"));
        Dictionary<string, Quote> quotes = null;

        await WithVariable("YAHOO_QUOTES_BASE_URL", server.BaseUrl, async () =>
            quotes = await new YahooQuotesApiProvider().GetQuotes(Holdings("MSFT", "SWVXX", "NOPE"), new ProviderCredentialSet()));

        // Symbols go out in the order given and are joined by a comma, encoded as %2C; NOPE is
        // still requested.
        Assert.Equal("/v7/finance/quote?symbols=MSFT%2CSWVXX%2CNOPE", Assert.Single(server.Requests).Url);
        // Only symbols found in the reply become keys, so NOPE is absent.
        Assert.Equal(new[] { "MSFT", "SWVXX" }, quotes.Keys.Order());
        Assert.Equal((410.5m, 400.25m, CoreTests.D("2025-03-13")), (quotes["MSFT"].currentPrice, quotes["MSFT"].previousClose, quotes["MSFT"].dividendDate));
        // The reply gives SWVXX a previousClose of 0.99, yet both values are expected to come out
        // as 1.
        Assert.Equal((1m, 1m), (quotes["SWVXX"].currentPrice, quotes["SWVXX"].previousClose));
    }

    [Fact]
    public async Task Alpaca_SendsKeyAndSecret_AndReturnsSymbolsWithTradeAndPreviousBar()
    {
        // XYZ has a latest trade but no prevDailyBar.
        using var server = new LoopbackServer(_ => (200,
            "{\"AAPL\":{\"latestTrade\":{\"p\":190.5},\"prevDailyBar\":{\"c\":188.25}},\"XYZ\":{\"latestTrade\":{\"p\":5}}}"));
        // The ApiKey and ApiSecret values are expected in the APCA-API-KEY-ID and
        // APCA-API-SECRET-KEY headers.
        var credentials = new ProviderCredentialSet { Values = { ["ApiKey"] = "key-id", ["ApiSecret"] = "secret" } };
        Dictionary<string, Quote> quotes = null;

        await WithVariable("ALPACA_DATA_BASE_URL", server.BaseUrl, async () =>
            quotes = await new AlpacaMarketsProvider().GetQuotes(Holdings("AAPL", "XYZ"), credentials));

        var request = Assert.Single(server.Requests);
        Assert.Equal("/v2/stocks/snapshots?symbols=AAPL%2CXYZ", request.Url);
        Assert.Equal(("key-id", "secret"), (request.Headers["APCA-API-KEY-ID"], request.Headers["APCA-API-SECRET-KEY"]));
        // XYZ is dropped because it lacks a previous daily bar, so AAPL is the only quote.
        var quote = Assert.Single(quotes);
        Assert.Equal(("AAPL", 190.5m, 188.25m), (quote.Key, quote.Value.currentPrice, quote.Value.previousClose));
    }

    /// <summary>
    /// In the first row no credentials are present; in the second the secret is only a space and
    /// counts as missing. The message lists display names, comma-separated, in key-then-secret
    /// order.
    /// </summary>
    [Theory]
    [InlineData(null, null, "API Key, API Secret")]
    [InlineData("key-id", " ", "API Secret")]
    public async Task Alpaca_NamesMissingCredentialFields_WithoutARequest(string? key, string? secret, string missing)
    {
        // The server would answer 500, but the Empty check below proves the provider never calls
        // it.
        using var server = new LoopbackServer(_ => (500, "{}"));
        var credentials = new ProviderCredentialSet();
        // With no key, the set stays empty, so neither entry exists at all.
        if (key is not null)
        {
            credentials.Values["ApiKey"] = key;
            credentials.Values["ApiSecret"] = secret;
        }

        await WithVariable("ALPACA_DATA_BASE_URL", server.BaseUrl, async () =>
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new AlpacaMarketsProvider().GetQuotes(Holdings("AAPL"), credentials));
            Assert.Equal($"Alpaca Markets credentials are missing: {missing}.", error.Message);
        });

        Assert.Empty(server.Requests);
    }

    /// <summary>
    /// Arguments take the forms --environment=X, -e X and --environment X, and case is ignored. An
    /// argument wins over the variable ("prod" beats "test"). An unknown value such as "staging"
    /// falls back to Production with one warning. With no environment argument, the variable "
    /// Testing " gives Test once it is trimmed.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--environment=TEST" }, null, StockTrackerReleaseEnvironmentKind.Test, false)]
    [InlineData(new[] { "-e", "prod" }, "test", StockTrackerReleaseEnvironmentKind.Production, false)]
    [InlineData(new[] { "--environment", "staging" }, "test", StockTrackerReleaseEnvironmentKind.Production, true)]
    [InlineData(new[] { "--other" }, " Testing ", StockTrackerReleaseEnvironmentKind.Test, false)]
    [InlineData(new string[0], "staging", StockTrackerReleaseEnvironmentKind.Production, true)]
    public async Task ReleaseEnvironment_ComesFromArgumentsBeforeTheVariable(string[] args, string? variable, StockTrackerReleaseEnvironmentKind expected, bool warns)
    {
        var warnings = new List<string>();

        await WithVariable(StockTrackerReleaseEnvironment.EnvironmentVariableName, variable, () =>
        {
            Assert.Equal(expected, StockTrackerReleaseEnvironment.Select(args, warnings.Add, null).Kind);
            return Task.CompletedTask;
        });

        // Exactly one warning is expected when warns is true, and none otherwise.
        Assert.Equal(warns, warnings.Count == 1);
    }
}
