/*
 * Tests the Position rules and the core services built on them with small fixed inputs, so the
 * expected numbers can be worked out by hand. Each test gets its own temporary folder, removed in
 * Dispose. D turns ISO text into a LocalDate, and Holding builds a quarterly payer with a fixed
 * dividend date, so totals, export and sorting rows differ only in their amounts.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using NodaTime;
using NodaTime.Text;
using Xunit;

namespace StockTracker.Tests;

/// <summary>
/// Tests of the core portfolio jobs: import, export, save and load, totals, sorting, limits and
/// dividend dates, and the Position rules they rest on.
/// </summary>
public class CoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("stocktracker-tests").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// ParseResult.Value throws if the text is not a valid ISO date.
    /// </summary>
    internal static LocalDate D(string isoDate) => LocalDatePattern.Iso.Parse(isoDate).Value;

    /// <summary>
    /// Argument order is shares, current price, purchase price, previous close, then monthly
    /// dividend per share.
    /// </summary>
    private static Position Holding(string symbol, decimal shares, decimal price, decimal purchase, decimal previous, decimal monthly) => new()
    {
        Symbol = symbol, Shares = shares, CurrentPrice = price, PurchasePrice = purchase, PreviousClose = previous,
        MonthlyDividendPerShare = monthly, DividendSchedule = DividendPaymentSchedule.Quarterly, DividendDate = D("2025-03-15")
    };

    [Fact]
    public void SchwabImport_ReadsMoneyMarketAndQuarterlyRows_AndSkipsCash()
    {
        var path = Path.Combine(_folder, "positions.csv");
        // The file has a title line, quoted headers, a money market fund row, an equity row and a
        // cash summary row with -- in every field.
        File.WriteAllLines(path, new[]
        {
            "\"Positions for account Individual ...123 as of 01:00 PM ET, 2025/03/01\"",
            "\"Symbol\",\"Description\",\"Qty (Quantity)\",\"Price\",\"Price Chng $ (Price Change $)\",\"Cost/Share\",\"Cost Basis\",\"Asset Type\",\"Div Yld (Dividend Yield)\",\"Last Div (Last Dividend)\",\"Ex-Div (Ex-Dividend Date)\"",
            "\"SWVXX\",\"SCHWAB VALUE ADVANTAGE MONEY INV\",\"1,000\",\"$50.00\",\"--\",\"$50.00\",\"$50,000.00\",\"Cash and Money Market\",\"4.00%\",\"N/A\",\"N/A\"",
            "\"ABC\",\"ABC CORP\",\"30\",\"$50.00\",\"($1.25)\",\"--\",\"$1,200.00\",\"Equity\",\"4.00%\",\"$0.50\",\"02/14/2025\"",
            "\"Cash & Cash Investments\",\"--\",\"--\",\"--\",\"--\",\"--\",\"--\",\"Cash and Money Market\",\"--\",\"--\",\"--\"",
        });
        var importer = new SchwabPositionsCsvImporter();

        Assert.True(importer.CanImport(path));
        var result = PortfolioImporterRegistry.Import(path, importer);

        Assert.Equal(1, result.SkippedRows);
        Assert.Empty(result.Warnings);
        var fund = Assert.Single(result.Positions, p => p.Symbol == "SWVXX");
        var stock = Assert.Single(result.Positions, p => p.Symbol == "ABC");
        // The money market row becomes Monthly. Its price change of -- leaves the previous close
        // equal to the price, 50.
        Assert.Equal((DividendPaymentSchedule.Monthly, 1000m, 50m, 50m), (fund.DividendSchedule, fund.Shares, fund.CurrentPrice, fund.PreviousClose));
        // Cost/Share is --, so the purchase price comes from the cost basis: 1200 / 30 = 40. The
        // parenthesized change is negative, so the previous close is 50 + 1.25 = 51.25.
        Assert.Equal((DividendPaymentSchedule.Quarterly, 40m, 51.25m, D("2025-02-14")), (stock.DividendSchedule, stock.PurchasePrice, stock.PreviousClose, stock.DividendDate));
        // A 4% yield on price 50 gives 2.00 a year for both rows. For the quarterly stock that is
        // 0.50 per payment, the same as its last dividend.
        Assert.Equal(2.00m, Math.Round(fund.YearlyDividendPerShare, 2));
        Assert.Equal(2.00m, Math.Round(stock.YearlyDividendPerShare, 2));
        Assert.Equal(0.50m, Math.Round(stock.DividendPerShare, 2));
    }

    [Fact]
    public void CsvExport_WritesComputedColumnsAndQuotesCommas()
    {
        var path = Path.Combine(_folder, "export.csv");
        // The comma in the symbol forces quotes around that field in the output.
        var payer = Holding("A,B", 10m, 20m, 15m, 19m, 0.1m);
        payer.DividendHistoryUrl = "https://example.com/a";
        var other = new Position { Symbol = "BTC", Shares = 1m, QuoteType = QuoteProviderType.Crypto };

        PortfolioCsvExporter.Export(path, new[] { payer, other });

        var lines = File.ReadAllLines(path);
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("Symbol,Shares,Current Price,", lines[0]);
        // 0.3 is 0.1 × 3 for one quarterly payment and 1.2 is 0.1 × 12 for a year per share. 0.06
        // and 0.08 are 1.2 divided by the price 20 and the purchase price 15, and 12 is 1.2 × 10
        // shares.
        Assert.Equal("\"A,B\",10,20,15,19,0.3,Quarterly,2025-03-15,Stock,https://example.com/a,1.2,0.06,0.08,12,1", lines[1]);
        // A position without a dividend writes an empty date, None and zeros.
        Assert.Equal("BTC,1,0,0,0,0,None,,Crypto,,0,0,0,0,0", lines[2]);
    }

    [Fact]
    public void SavedPositions_RoundTripStoresOnlyStoredValues_WithDatesAndEnumsByName()
    {
        var path = Path.Combine(_folder, "portfolio.json");
        var position = Holding("ETH", 2m, 3000m, 2500m, 2900m, 0.5m);
        position.QuoteType = QuoteProviderType.Crypto;
        position.DividendSchedule = DividendPaymentSchedule.Monthly;
        position.IsNextEstimatedDividendPayment = true;
        position.NextEstimatedDividendPaymentDate = D("2025-04-15");

        new SavedPositions(new Version(1, 2, 3), new ObservableCollection<Position> { position }).Save(path);

        using (var document = JsonDocument.Parse(File.ReadAllText(path)))
        {
            var stored = document.RootElement.GetProperty("Positions")[0];
            // Only these ten stored properties are written. Computed values and the estimated next
            // payment are not.
            Assert.Equal(
                new[] { "CurrentPrice", "DividendDate", "DividendHistoryUrl", "DividendSchedule", "MonthlyDividendPerShare", "PreviousClose", "PurchasePrice", "QuoteType", "Shares", "Symbol" },
                stored.EnumerateObject().Select(p => p.Name).Order());
            Assert.Equal("2025-03-15", stored.GetProperty("DividendDate").GetString());
            Assert.Equal("Monthly", stored.GetProperty("DividendSchedule").GetString());
            Assert.Equal("Crypto", stored.GetProperty("QuoteType").GetString());
        }

        var loaded = SavedPositions.Load(path);
        Assert.Equal(new Version(1, 2, 3), loaded.Version);
        var back = Assert.Single(loaded.Positions);
        Assert.Equal(
            (position.Symbol, position.Shares, position.CurrentPrice, position.PurchasePrice, position.PreviousClose, position.MonthlyDividendPerShare, position.DividendSchedule, position.DividendDate, position.QuoteType),
            (back.Symbol, back.Shares, back.CurrentPrice, back.PurchasePrice, back.PreviousClose, back.MonthlyDividendPerShare, back.DividendSchedule, back.DividendDate, back.QuoteType));
        // The values that were not stored come back at their defaults.
        Assert.False(back.IsNextEstimatedDividendPayment);
        Assert.Null(back.NextEstimatedDividendPaymentDate);
    }

    [Fact]
    public void PortfolioTotals_SumValuesGainsAndDividends()
    {
        var totals = PortfolioTotals.Calculate(new[]
        {
            Holding("A", 10m, 20m, 15m, 19m, 0.1m),
            Holding("B", 5m, 40m, 30m, 41m, 0.2m),
        });

        // Value: 10 × 20 + 5 × 40 = 400. Cost: 150 + 150 = 300. Change: 10 × (20 − 19) + 5 × (40 −
        // 41) = 5. Gain: 400 − 300 = 100.
        Assert.Equal((400m, 300m, 5m, 100m), (totals.TotalCurrentValue, totals.TotalCostBasis, totals.Change, totals.TotalCapitalGain));
        // Yearly: 10 × 0.1 × 12 + 5 × 0.2 × 12 = 24. The monthly total is a 30-day share of that
        // year.
        Assert.Equal(24m, Math.Round(totals.TotalDividendPerYear, 10));
        Assert.Equal(Math.Round(24m * 30m / 365m, 10), Math.Round(totals.TotalDividendPerMonth, 10));
        // 24 / 400 = 0.06 and 24 / 300 = 0.08.
        Assert.Equal((0.06m, 0.08m), (Math.Round(totals.PortfolioDividendYield, 10), Math.Round(totals.PortfolioYieldOnCost, 10)));
    }

    [Fact]
    public void PositionSorter_OrdersBySchedule_ThenByTheDatePartsThatRepeat_ThenBySymbol()
    {
        // A null date string leaves the position with the default LocalDate.
        static Position P(string symbol, DividendPaymentSchedule schedule, string date) =>
            new() { Symbol = symbol, DividendSchedule = schedule, DividendDate = date is null ? default : D(date) };
        var positions = new List<Position>
        {
            P("N", DividendPaymentSchedule.None, null),
            P("y1", DividendPaymentSchedule.Yearly, "2025-06-01"),
            P("Q", DividendPaymentSchedule.Quarterly, "2020-03-10"),
            P("M2", DividendPaymentSchedule.Monthly, "2024-01-20"),
            P("a", DividendPaymentSchedule.None, null),
            P("y0", DividendPaymentSchedule.Yearly, "2024-07-01"),
            P("Q2", DividendPaymentSchedule.Quarterly, "2026-02-28"),
            P("m1", DividendPaymentSchedule.Monthly, "2024-12-05"),
        };

        positions.Sort(new PositionSorter());

        // Monthly rows order by day alone, 5 before 20. Quarterly Q2 (second month of its quarter)
        // comes before Q (third month) despite its later day. Among no-schedule rows, a comes
        // before N, so the symbol order is not ordinal.
        Assert.Equal(new[] { "m1", "M2", "Q2", "Q", "y0", "y1", "a", "N" }, positions.Select(p => p.Symbol));
    }

    [Theory]
    [InlineData(null, 4, 1, true, true)]
    [InlineData(false, 5, 1, false, true)]
    [InlineData(false, 6, 0, true, false)]
    [InlineData(true, 6, 10, true, true)]
    public void LicenseLimits_FreeModeAllowsFivePositions(bool? licensed, int count, int add, bool canAdd, bool canFetch)
    {
        // null means no status object at all, not a free one.
        var status = licensed switch
        {
            null => null,
            true => LicenseStatus.Licensed("key", "buyer@example.com", null),
            false => LicenseStatus.Free(),
        };
        var limits = new LicenseLimits();

        // Free with 5 positions cannot add a sixth but may still fetch. With 6 it may add none and
        // cannot fetch. A null status behaves like free here, allowing 4 + 1. A licensed status
        // passes at 6 + 10.
        Assert.Equal(canAdd, limits.CanAddPositions(status, count, add));
        Assert.Equal(canFetch, limits.CanFetchMarketData(status, count));
    }

    [Theory]
    [InlineData(DividendPaymentSchedule.Quarterly, "2025-02-10", "2025-07-01", "2025-08-10")]
    [InlineData(DividendPaymentSchedule.Monthly, "2025-01-31", "2025-04-01", "2025-04-30")]
    [InlineData(DividendPaymentSchedule.Monthly, "2025-01-05", "2025-04-20", "2025-05-05")]
    [InlineData(DividendPaymentSchedule.Irregularly, "2025-03-01", "2025-02-01", "2025-03-01")]
    [InlineData(DividendPaymentSchedule.Irregularly, "2025-01-01", "2025-02-01", null)]
    [InlineData(DividendPaymentSchedule.None, "2025-01-01", "2025-02-01", null)]
    [InlineData(DividendPaymentSchedule.Monthly, null, "2025-02-01", null)]
    public void NextEstimatedDividendPayment(DividendPaymentSchedule schedule, string? anchor, string onOrAfter, string? expected)
    {
        // Rows: a quarterly payment on February 10 repeats every three months to August 10.
        // January 31 monthly is clamped to April 30. On April 20, a monthly payment on the 5th
        // moves to May 5. An irregular payment counts only if the anchor itself is on or after the
        // date. None or a default anchor give null.
        var next = DividendPaymentDateCalculator.GetNextEstimatedPaymentDate(schedule, anchor is null ? default : D(anchor), D(onOrAfter));

        Assert.Equal(expected is null ? null : D(expected), next);
    }

    [Theory]
    [InlineData("03/31/2025", "2025-03-01", "2025-03-31", DividendPayDateLookupConfidence.Exact)]
    [InlineData("N/A", "2025-02-01", "2025-03-30", DividendPayDateLookupConfidence.Estimated)]
    public void NasdaqHistory_GivesUpcomingDateOrEstimateFromHistory(string upcoming, string today, string expected, DividendPayDateLookupConfidence confidence)
    {
        // The last history row has a 1900 date and an N/A amount, which must not affect the
        // result. The newest amount, 0.26, is returned.
        var json = "{\"data\":{\"dividendPaymentDate\":\"" + upcoming + "\",\"dividends\":{\"rows\":["
            + "{\"paymentDate\":\"12/31/2024\",\"amount\":\"$0.26\"},{\"paymentDate\":\"09/30/2024\",\"amount\":\"$0.25\"},"
            + "{\"paymentDate\":\"06/28/2024\",\"amount\":\"$0.25\"},{\"paymentDate\":\"03/28/2024\",\"amount\":\"$0.25\"},"
            + "{\"paymentDate\":\"01/01/1900\",\"amount\":\"N/A\"}]}}}";

        var result = NasdaqDividendPayDateLookupMethod.ParseLookupResult("ABC", "https://history", json, D(today));

        // Four rows spaced about three months apart give Quarterly. An N/A upcoming date turns an
        // Exact answer into an Estimated one.
        Assert.Equal((D(expected), confidence, DividendPaymentSchedule.Quarterly, 0.26m, "https://history"),
            (result.PayDate.Value, result.Confidence, result.Schedule.Value, result.DividendAmountPerShare.Value, result.SourceUrl));
    }

    [Fact]
    public void NasdaqHistory_WithoutDataIsNotFound()
    {
        // A null data object makes the result not found instead of throwing.
        Assert.False(NasdaqDividendPayDateLookupMethod.ParseLookupResult("ABC", "u", "{\"data\":null}", D("2025-01-01")).Found);
    }

    [Theory]
    [InlineData(DividendPaymentSchedule.Monthly, 0.6)]
    [InlineData(DividendPaymentSchedule.Quarterly, 0.2)]
    [InlineData(DividendPaymentSchedule.Semiannually, 0.1)]
    [InlineData(DividendPaymentSchedule.Yearly, 0.05)]
    public void Position_MonthlyDividendIsTheInverseOfOnePayment(DividendPaymentSchedule schedule, double monthly)
    {
        var position = new Position { DividendSchedule = schedule, Shares = 10m };

        // 0.6 per payment over the months one payment covers: 0.6 / 1, / 3, / 6 and / 12. The year
        // for 10 shares is monthly × 12 × 10 = monthly × 120.
        position.MonthlyDividendPerShare = Position.CalculateMonthlyDividend(0.6m, schedule);

        Assert.Equal((decimal)monthly, position.MonthlyDividendPerShare);
        Assert.Equal(0.6m, position.DividendPerShare);
        Assert.Equal((decimal)monthly * 120m, position.YearlyDividend);
    }

    [Fact]
    public void Position_ChangeRaisesComputedNames_AndDividendDayClampsTheDate()
    {
        var position = new Position { DividendDate = D("2025-02-10"), CurrentPrice = 10m };
        var raised = new List<string>();
        position.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // Setting the value the property already holds raises no PropertyChanged.
        position.CurrentPrice = 10m;
        Assert.Empty(raised);
        position.MonthlyDividendPerShare = 1m;
        // Day 31 in February 2025 is clamped to the 28th, and the change raises both DividendDay
        // and DividendDate.
        position.DividendDay = 31;

        // Superset checks that every raised name is in this set, not that all of them were raised.
        Assert.Superset(new HashSet<string> { "MonthlyDividendPerShare", "YearlyDividend", "Yield", "DividendPerShare", "DividendDate", "DividendDay" }, raised.ToHashSet());
        Assert.Equal(D("2025-02-28"), position.DividendDate);
    }
}
