using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace StockTracker.Updater;

/// <summary>
/// Streams an installer to a local file, reporting progress as it goes.
/// </summary>
internal sealed class InstallerDownloader
{
    private static readonly HttpClient HttpClient = CreateHttpClient();

    /// <summary>
    /// Downloads <paramref name="url"/> to <paramref name="destinationPath"/>.
    /// </summary>
    public async Task DownloadAsync(string url, string destinationPath, IProgress<DownloadProgressInfo> progress, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        long? totalBytes = response.Content.Headers.ContentLength;

        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        long bytesReceived = 0;
        progress.Report(new DownloadProgressInfo(bytesReceived, totalBytes));

        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            bytesReceived += read;
            progress.Report(new DownloadProgressInfo(bytesReceived, totalBytes));
        }
    }

    private static HttpClient CreateHttpClient()
    {
        // The default timeout covers only the wait for the response headers, because the body is
        // read from the stream afterwards; the user can cancel a stalled transfer.
        var httpClient = new HttpClient();
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("StockTrackerUpdater");
        return httpClient;
    }
}
