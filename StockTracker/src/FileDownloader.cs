/*
 * Downloads a URL either into memory as a string or onto disk as a file, using one HttpClient kept
 * for the life of the instance. Both methods trace and swallow every exception. On failure,
 * DownloadStringAsync returns an empty string and DownloadFileAsync just returns, so a failure
 * shows only in the trace output.
 */
using System.Diagnostics;

namespace StockTracker;

/// <summary>
/// Usage:  FileDownloader fileDownloader = new FileDownloader();
///         await fileDownloader.DownloadFileAsync(FileUrl, localPath);
/// </summary>
class FileDownloader
{
    private readonly HttpClient _httpClient;

    public FileDownloader()
    {
        _httpClient = new HttpClient();
    }

    public async Task<string> DownloadStringAsync(string fileUrl)
    {
        string json = string.Empty;
        try
        {
            json = await _httpClient.GetStringAsync(fileUrl);
            Trace.WriteLine("File downloaded successfully.");
        }
        catch (Exception e)
        {
            Trace.WriteLine($"An error occurred: {e.Message}");
        }

        return json;
    }

    public async Task DownloadFileAsync(string fileUrl, string localPath)
    {
        try
        {
            HttpRequestMessage request = new(HttpMethod.Get, fileUrl);
            // Only the file download sends this User-Agent header; DownloadStringAsync adds none
            // of its own.
            request.Headers.Add("User-Agent", "StockTracker");

            HttpResponseMessage response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            // The file is opened only after a success status, and FileMode.Create replaces any
            // existing file at localPath.
            using (var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var contentStream = await response.Content.ReadAsStreamAsync())
            {
                await contentStream.CopyToAsync(fileStream);
            }

            Trace.WriteLine("File downloaded successfully.");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"An error occurred: {ex.Message}");
        }
    }
}
