/*
 * Tests the updater's parts separately: the metadata client, the installer checks on URL and file,
 * the downloader and the skipped-version store. The metadata client gets a stub
 * HttpMessageHandler, while the downloader talks to a real LoopbackServer. Files go in a temporary
 * folder that belongs to the test instance.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Shared;
using StockTracker.Updater;
using Xunit;

namespace StockTracker.Tests;

public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, which Dispose
    /// deletes along with its contents.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("updater-tests").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task MetadataIsReadFromTheEnvironmentsJson()
    {
        // The handler answers any request with this JSON and remembers the URL that was asked for.
        var handler = new AnsweringHandler("""{"version":"2.1.0","downloadUrl":"https://x/StockTracker.msi","sha256":"AB","fileSizeBytes":42}""");
        var client = new UpdateMetadataClient(StockTrackerReleaseEnvironment.Test, new HttpClient(handler));

        AvailableVersionInfo metadata = await client.FetchAsync(CancellationToken.None);

        // The client must ask for the MetadataUrl of the environment it was built with.
        Assert.Equal(StockTrackerReleaseEnvironment.Test.MetadataUrl, handler.RequestedUrl);
        Assert.Equal(("2.1.0", "https://x/StockTracker.msi", "AB", 42L), (metadata.Version, metadata.DownloadUrl, metadata.Sha256, metadata.FileSizeBytes));
    }

    /// <summary>
    /// With the Production environment, only HTTPS on releases.stocktracker.example passes; another
    /// host or plain HTTP is refused.
    /// </summary>
    [Theory]
    [InlineData("https://releases.stocktracker.example/StockTracker/StockTracker-2.1.0.msi", true)]
    [InlineData("https://elsewhere.example/StockTracker/StockTracker-2.1.0.msi", false)]
    [InlineData("http://releases.stocktracker.example/StockTracker/StockTracker-2.1.0.msi", false)]
    public void DownloadUrlMustBeHttpsOnTheReleaseHost(string url, bool expected)
    {
        var validator = new InstallerValidator(StockTrackerReleaseEnvironment.Production);

        Assert.Equal(expected, validator.ValidateDownloadUrl(url).IsValid);
    }

    [Fact]
    public void InstallerMustMatchSizeAndHash()
    {
        byte[] content = Encoding.UTF8.GetBytes("installer");
        string path = Path.Combine(_folder, "StockTracker.msi");
        File.WriteAllBytes(path, content);
        // The expected hash is lowercase hex of the SHA-256 of the file's bytes.
        string hash = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        var validator = new InstallerValidator(StockTrackerReleaseEnvironment.Production);
        AvailableVersionInfo Metadata(long size, string sha256) => new() { FileSizeBytes = size, Sha256 = sha256 };

        // A size one byte too large fails, and so does a 64-character hash that does not match,
        // even when the size is right.
        Assert.True(validator.ValidateInstaller(path, Metadata(content.Length, hash)).IsValid);
        Assert.False(validator.ValidateInstaller(path, Metadata(content.Length + 1, hash)).IsValid);
        Assert.False(validator.ValidateInstaller(path, Metadata(content.Length, new string('0', 64))).IsValid);
    }

    [Fact]
    public async Task DownloaderWritesTheFileAndReportsProgress()
    {
        // The body is large enough that the test expects more than one progress report; it is
        // ASCII, so its length is also its byte count.
        string body = new('x', 300_000);
        // Any path other than /StockTracker.msi gets a 404.
        using var server = new LoopbackServer(request => request.Url!.AbsolutePath == "/StockTracker.msi" ? (200, body) : (404, ""));
        string path = Path.Combine(_folder, "StockTracker.msi.download");
        var progress = new RecordingProgress();

        await new InstallerDownloader().DownloadAsync(server.BaseUrl + "StockTracker.msi", path, progress, CancellationToken.None);

        Assert.Equal(body, File.ReadAllText(path));
        Assert.True(progress.Reports.Count > 1);
        // The last report must show the full length both downloaded and in total.
        Assert.Equal(new DownloadProgressInfo(body.Length, body.Length), progress.Reports[^1]);
        // The 404 surfaces as an HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => new InstallerDownloader().DownloadAsync(server.BaseUrl + "missing.msi", path, progress, CancellationToken.None));
    }

    [Fact]
    public void SkippingAVersionKeepsTheOtherSettings()
    {
        string path = Path.Combine(_folder, "settings.json");
        // The file holds other settings, one of them nested, and an older skipped version that
        // must be replaced.
        File.WriteAllText(path, """{"LastFilePath":"C:\\p.json","Window":{"Width":800},"SkippedAvailableVersion":"1.0.0"}""");

        new SkippedVersionStore(path).SkipVersion(new Version(2, 1, 0));

        JsonNode settings = JsonNode.Parse(File.ReadAllText(path))!;
        // The version is stored as its text, "2.1.0", and the unrelated settings survive the
        // write.
        Assert.Equal("2.1.0", (string?)settings["SkippedAvailableVersion"]);
        Assert.Equal("C:\\p.json", (string?)settings["LastFilePath"]);
        Assert.Equal(800, (int)settings["Window"]!["Width"]!);
    }

    /// <summary>
    /// Every request gets 200 with the same JSON; only the last requested URL is kept.
    /// </summary>
    private sealed class AnsweringHandler(string json) : HttpMessageHandler
    {
        public string? RequestedUrl { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            RequestedUrl = request.RequestUri!.ToString();
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
        }
    }

    /// <summary>
    /// Reports are added to the list synchronously in call order, unlike Progress&lt;T&gt;, which
    /// posts them to a captured context.
    /// </summary>
    private sealed class RecordingProgress : IProgress<DownloadProgressInfo>
    {
        public List<DownloadProgressInfo> Reports { get; } = new();

        public void Report(DownloadProgressInfo value) => Reports.Add(value);
    }
}
