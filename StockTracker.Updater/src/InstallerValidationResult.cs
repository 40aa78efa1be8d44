namespace StockTracker.Updater;

/// <summary>
/// The outcome of an installer or download URL check, with the message shown when it fails.
/// </summary>
internal sealed class InstallerValidationResult
{
    private InstallerValidationResult(bool isValid, string message)
    {
        this.IsValid = isValid;
        this.Message = message;
    }

    /// <summary>
    /// Gets a value indicating whether the check passed.
    /// </summary>
    public bool IsValid { get; }

    /// <summary>
    /// Gets the reason the check failed; empty when it passed.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// Creates a passing result.
    /// </summary>
    public static InstallerValidationResult Success()
    {
        return new InstallerValidationResult(true, string.Empty);
    }

    /// <summary>
    /// Creates a failing result with the reason to show the user.
    /// </summary>
    public static InstallerValidationResult Failure(string message)
    {
        return new InstallerValidationResult(false, message);
    }
}
