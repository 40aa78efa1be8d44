namespace StockTracker;

/// <summary>
/// Checks the saved licence at startup and activates a licence key.
/// </summary>
public interface ILicenseActivationService
{
    Task<LicenseStatus> ValidateStartupAsync();

    Task<LicenseActivationResult> ActivateAsync(string licenseKey);
}
