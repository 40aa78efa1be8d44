namespace StockTracker.Updater;

/// <summary>
/// Progress of an installer download.
/// </summary>
/// <param name="BytesReceived">The number of bytes written so far.</param>
/// <param name="TotalBytes">The size announced by the server, or null when it sent none.</param>
public sealed record DownloadProgressInfo(long BytesReceived, long? TotalBytes);
