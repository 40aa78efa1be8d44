namespace StockTracker;

/// <summary>
/// Picks the folder a positions file dialog opens in.
/// </summary>
internal static class PositionsDialogDirectory
{
    /// <summary>
    /// The folder of the current positions file when it exists, else the Documents folder.
    /// </summary>
    public static string GetInitialDirectory(string currentFile)
    {
        string? directory = string.IsNullOrWhiteSpace(currentFile) ? null : Path.GetDirectoryName(currentFile);
        return !string.IsNullOrEmpty(directory) && Directory.Exists(directory)
            ? directory
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }
}
