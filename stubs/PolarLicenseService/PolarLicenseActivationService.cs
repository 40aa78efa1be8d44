// Stand-in for StockTracker's Polar licence service: the licence server cannot be reached from
// here, so this class never talks to it and never grants a licence. Every check ends in Free mode.

namespace StockTracker;

/// <summary>
/// Always refuses: startup validation gives Free mode, and no key can be activated.
/// </summary>
public sealed class PolarLicenseActivationService : ILicenseActivationService
{
    public Task<LicenseStatus> ValidateStartupAsync()
    {
        return Task.FromResult(LicenseStatus.Free());
    }

    public Task<LicenseActivationResult> ActivateAsync(string licenseKey)
    {
        const string message = "The license key could not be activated: the license server is not available.";
        return Task.FromResult(new LicenseActivationResult(LicenseStatus.Free(message), message));
    }
}
