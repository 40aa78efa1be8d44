/*
 * Tests the file-based core services, each working in its own temporary folder. Spreadsheet and
 * CSV importers are taken from PortfolioImporterRegistry by index. WriteWorkbook builds small xlsx
 * files through the Open XML SDK, with shared strings and a style sheet whose cell formats 1 and 2
 * are percent formats. Other tests write CSV or JSON text directly, run a loopback HTTP server for
 * the Coinbase provider, or parse a fixed HTML snippet.
 */
using System.Collections.ObjectModel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using NodaTime;
using StockTracker.Core.Crypto;
using Xunit;

namespace StockTracker.Tests;

public sealed class CoreServicesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own folder and Dispose
    /// deletes it afterwards.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("core-services-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>
    /// The casts throw InvalidCastException if the registry order ever changes so that index 1 is
    /// not the spreadsheet importer.
    /// </summary>
    private static SpreadsheetPositionsImporter XlsxImporter => (SpreadsheetPositionsImporter)PortfolioImporterRegistry.Importers[1];

    private static SpreadsheetPositionsImporter CsvImporter => (SpreadsheetPositionsImporter)PortfolioImporterRegistry.Importers[2];

    [Fact]
    public void XlsxImportFindsTheHoldingsSheetAndHeaderRow()
    {
        var path = Path.Combine(folder, "holdings.xlsx");
        // The Notes sheet also has a Symbol header, but the Holdings sheet must be chosen. Its
        // header sits below a title row and has seven filled cells, the third left empty.
        WriteWorkbook(path,
            ("Notes", new[] { new object[] { "Symbol", "Comment" }, new object[] { "ZZZ", "watch" } }),
            ("Holdings", new[]
            {
                new object[] { "My portfolio" },
                new object[] { "Ticker", "Quantity", null, "Price", "Cost Basis", "Dividend Per Share", "Dividend Schedule", "Dividend Date" },
                new object[] { "XYZ", 10, "ignored", 50.5, 1000, 0.75, "Quarterly", 46096 },
                new object[] { "Total", null, null, 505 }
            }));

        Assert.True(XlsxImporter.CanImport(path));
        var mapping = XlsxImporter.Analyze(path).SuggestedMapping!;
        // Both indexes are zero-based: the second sheet, and the second row of that sheet.
        Assert.Equal((1, 1, 7), (mapping.SheetIndex, mapping.HeaderRowIndex, mapping.Score));

        var result = PortfolioImporterRegistry.Import(path, XlsxImporter);
        var position = Assert.Single(result.Positions);
        // Purchase price 100 is the cost basis 1000 divided by 10 shares. Monthly 0.25 is the 0.75
        // per quarterly payment divided by 3. The text in the unnamed column is dropped.
        Assert.Equal(("XYZ", 10m, 50.5m, 100m, 0.25m), (position.Symbol, position.Shares, position.CurrentPrice, position.PurchasePrice, position.MonthlyDividendPerShare));
        Assert.Equal((DividendPaymentSchedule.Quarterly, new LocalDate(2026, 3, 15)), (position.DividendSchedule, position.DividendDate));
        // The single skipped row is the Total row, which has no quantity.
        Assert.Equal(1, result.SkippedRows);

        // A percent cell stores 0.04 for 4 %; Excel writes small numbers in exponent form.
        path = Path.Combine(folder, "percent.xlsx");
        // StyleIndex 1 points to built-in number format 10 (0.00%) and StyleIndex 2 to custom
        // format 164 (0.0%). Both must be read as percents.
        WriteWorkbook(path, ("Holdings", new[]
        {
            new object[] { "Symbol", "Shares", "Price", "Dividend Yield" },
            new object[] { "AAA", 1, 27.5, new Cell { CellValue = new CellValue("0.04"), StyleIndex = 1 } },
            new object[] { "BBB", 1, 27.5, new Cell { CellValue = new CellValue("0.04"), StyleIndex = 2 } },
            new object[] { "BTC", new Cell { CellValue = new CellValue("5.0000000000000002E-5") }, 90000 }
        }));
        var positions = PortfolioImporterRegistry.Import(path, XlsxImporter).Positions;
        // A 4% yield on price 27.5 gives 0.04 × 27.5 = 1.1 a year for both styles.
        Assert.Equal(new[] { 1.1m, 1.1m }, positions.Take(2).Select(position => Math.Round(position.YearlyDividendPerShare, 4)));
        // The exponent text parses to 0.000050000000000000002, so the share count is rounded to
        // ten places before comparing with 0.00005.
        Assert.Equal(("BTC", 0.00005m), (positions[2].Symbol, Math.Round(positions[2].Shares, 10)));
    }

    [Fact]
    public void CsvImportSkipsRowsWithoutSymbolOrSharesAndWarnsOnMissingPrice()
    {
        var path = Path.Combine(folder, "positions.csv");
        // The file has a title line before the header, parenthesized header labels, and a price
        // quoted because of its thousands comma.
        File.WriteAllLines(path, new[]
        {
            "\"Positions for account ...123\"",
            "Symbol,Qty (Quantity),Price,Cost/Share,Div Yld (Dividend Yield),Asset Type",
            "AAA,10,\"$1,200.00\",$15.00,5.00%,Equity",
            "Cash & Money Market,--,,,,Cash",
            ",3,$10.00,,,Equity",
            "BBB,2,N/A,,,Equity",
            "ETH,0.5,$3000,,,Crypto"
        });

        File.WriteAllText(Path.Combine(folder, "bad.xlsx"), "not a workbook");
        // A file that is not a zip workbook makes CanImport return false instead of throwing, and
        // so does the CSV file.
        Assert.False(XlsxImporter.CanImport(Path.Combine(folder, "bad.xlsx")));
        Assert.False(XlsxImporter.CanImport(path));
        var result = CsvImporter.Import(path);

        Assert.Equal(new[] { "AAA", "ETH" }, result.Positions.Select(position => position.Symbol));
        // Price 1200 at a 5% yield gives 60 a year, and 60 / 12 = 5 per month. An equity row
        // without a schedule column becomes Quarterly, while the crypto row gets None.
        Assert.Equal((1200m, 15m, 5m, DividendPaymentSchedule.Quarterly), (result.Positions[0].CurrentPrice, result.Positions[0].PurchasePrice, result.Positions[0].MonthlyDividendPerShare, result.Positions[0].DividendSchedule));
        Assert.Equal((QuoteProviderType.Crypto, DividendPaymentSchedule.None), (result.Positions[1].QuoteType, result.Positions[1].DividendSchedule));
        // Three rows are skipped: the cash row with -- shares, the row with no symbol, and BBB
        // with an N/A price. Only BBB produces a warning.
        Assert.Equal(3, result.SkippedRows);
        Assert.Equal(new[] { "Skipped BBB: missing price." }, result.Warnings);
    }

    [Fact]
    public void ExportedCsvImportsBackToTheSamePositions()
    {
        var positions = new[]
        {
            new Position { Symbol = "ABC", Shares = 12.5m, PurchasePrice = 40m, CurrentPrice = 45.25m, PreviousClose = 44m, MonthlyDividendPerShare = 0.25m, DividendSchedule = DividendPaymentSchedule.Quarterly, DividendDate = new LocalDate(2026, 2, 14) },
            new Position { Symbol = "BTC", Shares = 0.1m, PurchasePrice = 30000m, CurrentPrice = 60000m, PreviousClose = 59000m, QuoteType = QuoteProviderType.Crypto }
        };
        var path = Path.Combine(folder, "export.csv");
        PortfolioCsvExporter.Export(path, positions);

        var imported = CsvImporter.Import(path).Positions;

        // Positions are compared by their saved JSON, so every stored field must survive export
        // and import, including the crypto quote type and the dividend date.
        Assert.Equal(positions.Select(SavedJson), imported.Select(SavedJson));
    }

    [Fact]
    public void PortfolioFileSavesAndLoads()
    {
        var path = Path.Combine(folder, "portfolio.json");
        var position = new Position { Symbol = "ABC", Shares = 3m, CurrentPrice = 9m, DividendSchedule = DividendPaymentSchedule.Monthly, DividendDate = new LocalDate(2026, 5, 1), QuoteType = QuoteProviderType.Crypto };
        var service = new PortfolioFileService();

        service.Save(path, new Version(2, 1), new ObservableCollection<Position> { position });
        var result = service.Load(path, new Version(2, 1));

        // Loading with the same version it was saved with needs no migration.
        Assert.False(result.MigratedLegacySchema);
        Assert.Equal(SavedJson(position), SavedJson(Assert.Single(result.Positions)));
    }

    [Fact]
    public void LegacyPortfolioFileMigratesAndIsRewritten()
    {
        var path = Path.Combine(folder, "legacy.json");
        // Old-format file: quote types named Yahoo and Coinbase, and the dividend kept as a
        // DividendDay and a DividendQuarterMonth instead of a date.
        File.WriteAllText(path, """
            { "Version": "1.0", "Positions": [
              { "Symbol": "ABC", "Shares": 2, "QuoteType": "Yahoo", "DividendDay": 31, "DividendQuarterMonth": 1 },
              { "Symbol": "BTC", "Shares": 1, "QuoteType": "Coinbase" } ] }
            """);
        var service = new PortfolioFileService();

        var result = service.Load(path, new Version(3, 0));

        // The expected date depends on today's quarter. Stored quarter month 1 is
        // QuarterMonth.Second, and day 31 is clamped to that month's length, so in the second
        // quarter it is May 31.
        var month = DateUtils.YearMonthFromQuarterMonth(DateUtils.CurrentQuarter(), QuarterMonth.Second);
        var expectedDate = new LocalDate(DateTime.Now.Year, month, CalendarSystem.Iso.GetDaysInMonth(DateTime.Now.Year, month));
        Assert.True(result.MigratedLegacySchema);
        Assert.Equal(new[] { QuoteProviderType.Stock, QuoteProviderType.Crypto }, result.Positions.Select(position => position.QuoteType));
        Assert.Equal(expectedDate, result.Positions.First().DividendDate);
        var rewritten = File.ReadAllText(path);
        // The migrated file is written back without the old fields and with the new version, so a
        // second load finds nothing to migrate.
        Assert.DoesNotContain("DividendDay", rewritten);
        Assert.Contains("\"3.0\"", rewritten);
        Assert.False(service.Load(path, new Version(3, 0)).MigratedLegacySchema);
    }

    [Fact]
    public async Task CredentialsSaveReadBackAndClear()
    {
        var store = new ProviderCredentialFileStore(Path.Combine(folder, "data"));
        // Reading before any save gives null and creates no file.
        Assert.Null(await store.GetAsync("alpaca-markets"));

        await store.SaveAsync(new ProviderCredentialSet { ProviderId = "alpaca-markets", Values = { ["ApiKey"] = "old" } });
        // This save replaces the first one for the same provider.
        await store.SaveAsync(new ProviderCredentialSet { ProviderId = "alpaca-markets", Values = { ["ApiKey"] = "key" } });
        await store.SaveAsync(new ProviderCredentialSet { ProviderId = "financial-modeling-prep", Values = { ["ApiKey"] = "fmp" } });

        var reopened = new ProviderCredentialFileStore(Path.Combine(folder, "data"));
        Assert.Equal("key", (await reopened.GetAsync("alpaca-markets")).GetValue("ApiKey"));
        Assert.True(await reopened.HasCredentialsAsync("alpaca-markets"));

        await reopened.DeleteAsync("alpaca-markets");
        // The delete through the reopened instance is seen through the first one, because every
        // call reads the file again. The other provider's entry survives.
        Assert.Null(await store.GetAsync("alpaca-markets"));
        Assert.Equal("fmp", (await store.GetAsync("financial-modeling-prep")).GetValue("ApiKey"));
    }

    [Fact]
    public async Task CoinbaseProviderQuotesKnownSymbolsByPositionSymbol()
    {
        // Only the BTC-USD stats path answers; every other product gets 404 with an error body.
        using var server = new LoopbackServer(request => request.Url!.AbsolutePath == "/products/BTC-USD/stats"
            ? (200, """{"open":"60000.50","high":"62000","low":"59000","last":"61000.25","volume":"10"}""")
            : (404, """{"message":"NotFound"}"""));
        var provider = new CoinbaseQuoteProvider(new HttpClient { BaseAddress = new Uri(server.BaseUrl) });

        var quotes = await provider.GetQuotes(new ObservableCollection<Position> { new() { Symbol = "BTC" }, new() { Symbol = "NOPE" } }, null);

        var quote = Assert.Single(quotes);
        // The provider asks for the symbol followed by -USD. It reads last as the current price
        // and open as the previous close, and drops NOPE's 404 instead of failing. Null
        // credentials are accepted.
        Assert.Equal(("BTC", 61000.25m, 60000.50m), (quote.Key, quote.Value.currentPrice, quote.Value.previousClose));
    }

    [Fact]
    public void SearchResultLookupUsesTheRecognizerResolution()
    {
        // Arguments are the symbol, a source address, the page text and a reference date. The
        // ordinal date June 15th in the text becomes the pay date.
        var result = SearchResultDividendPayDateLookupMethod.ParseLookupResult(
            "ABC", "https://example.test", "<p>ABC dividend payment date: June 15th, 2026.</p>", new LocalDate(2026, 6, 1));

        Assert.Equal(new LocalDate(2026, 6, 15), result.PayDate);
    }

    /// <summary>
    /// Serializes with the app's own save options, so comparisons cover exactly the stored fields.
    /// </summary>
    private static string SavedJson(Position position) =>
        System.Text.Json.JsonSerializer.Serialize(position, SavedPositions.JsonOpts);

    /// <summary>
    /// Each row is an object array. A null leaves the cell out, a string goes to the shared string
    /// table, a ready Cell is used as given with its own value and style, and anything else is
    /// written as a decimal number.
    /// </summary>
    private static void WriteWorkbook(string path, params (string Name, object[][] Rows)[] sheets)
    {
        using var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook(new Sheets());
        // Cell format 0 is the default, 1 uses built-in number format 10, and 2 uses custom format
        // 164, which must be declared in NumberingFormats.
        workbookPart.AddNewPart<WorkbookStylesPart>().Stylesheet = new Stylesheet(
            new NumberingFormats(new NumberingFormat { NumberFormatId = 164, FormatCode = "0.0%" }),
            new CellFormats(new CellFormat(), new CellFormat { NumberFormatId = 10 }, new CellFormat { NumberFormatId = 164 }));
        var sharedStrings = new SharedStringTable();
        workbookPart.AddNewPart<SharedStringTablePart>().SharedStringTable = sharedStrings;
        foreach (var (name, rows) in sheets)
        {
            var sheetData = new SheetData();
            for (var rowIndex = 0; rowIndex < rows.Length; rowIndex++)
            {
                var row = new Row { RowIndex = (uint)rowIndex + 1 };
                for (var column = 0; column < rows[rowIndex].Length; column++)
                {
                    var value = rows[rowIndex][column];
                    if (value is null)
                    {
                        continue;
                    }

                    var cell = value as Cell ?? new Cell();
                    // Turning the column index into a letter works only for the first 26 columns,
                    // A to Z.
                    cell.CellReference = $"{(char)('A' + column)}{rowIndex + 1}";
                    if (value is string text)
                    {
                        sharedStrings.AppendChild(new SharedStringItem(new Text(text)));
                        cell.DataType = CellValues.SharedString;
                        // After the append, the count minus one is the zero-based index of the new
                        // string, which the cell stores in place of the text.
                        cell.CellValue = new CellValue(sharedStrings.ChildElements.Count - 1);
                    }
                    else if (value is not Cell)
                    {
                        cell.CellValue = new CellValue(Convert.ToDecimal(value));
                    }

                    row.AppendChild(cell);
                }

                sheetData.AppendChild(row);
            }

            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            worksheetPart.Worksheet = new Worksheet(sheetData);
            // The sheet count is read before AppendChild runs, so the sheets get ids 1, 2 and so
            // on in order.
            workbookPart.Workbook.Sheets!.AppendChild(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = (uint)workbookPart.Workbook.Sheets.ChildElements.Count + 1, Name = name });
        }
    }
}
