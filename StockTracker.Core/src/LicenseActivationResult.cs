namespace StockTracker;

/// <summary>
/// The outcome of a licence activation: the new licence state, when there is one, and a message
/// for the user.
/// </summary>
public sealed class LicenseActivationResult
{
    public LicenseActivationResult(LicenseStatus? status, string message)
    {
        Status = status;
        Message = message;
    }

    public LicenseStatus? Status { get; }

    public string Message { get; }
}
