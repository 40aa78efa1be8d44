namespace StockTracker;

/// <summary>
/// Captures local license state for UI, persistence, and feature gating.
/// </summary>
public sealed class LicenseStatus
{
    /// <summary>
    /// Gets the current license mode.
    /// </summary>
    public LicenseMode Mode { get; init; }

    /// <summary>
    /// Gets the buyer email returned by Polar.
    /// </summary>
    public string BuyerEmail { get; init; }

    /// <summary>
    /// Gets the accepted Polar license key.
    /// </summary>
    public string LicenseKey { get; init; }

    /// <summary>
    /// Gets a masked identifier for diagnostic display.
    /// </summary>
    public string LicenseKeyFingerprint { get; init; }

    /// <summary>
    /// Gets the UTC time of the latest successful validation or activation.
    /// </summary>
    public DateTimeOffset? LastValidatedUtc { get; init; }

    /// <summary>
    /// Gets Polar's activation usage value when available.
    /// </summary>
    public int? ActivationUses { get; init; }

    /// <summary>
    /// Gets the latest validation failure reason when in Free mode.
    /// </summary>
    public string FailureReason { get; init; }

    /// <summary>
    /// Gets a value indicating whether the application is licensed.
    /// </summary>
    public bool IsLicensed => Mode == LicenseMode.Licensed;

    /// <summary>
    /// Creates a new Free-mode license state.
    /// </summary>
    public static LicenseStatus Free(string failureReason = null)
    {
        // Free status keeps no key, email or fingerprint.
        return new LicenseStatus
        {
            Mode = LicenseMode.Free,
            FailureReason = failureReason
        };
    }

    /// <summary>
    /// Creates a new Licensed-mode license state.
    /// </summary>
    public static LicenseStatus Licensed(
        string licenseKey,
        string buyerEmail,
        DateTimeOffset? lastValidatedUtc,
        int? activationUses = null)
    {
        return new LicenseStatus
        {
            Mode = LicenseMode.Licensed,
            LicenseKey = licenseKey,
            LicenseKeyFingerprint = CreateFingerprint(licenseKey),
            BuyerEmail = buyerEmail,
            LastValidatedUtc = lastValidatedUtc,
            ActivationUses = activationUses
        };
    }

    /// <summary>
    /// Creates a masked identifier suitable for diagnostics.
    /// </summary>
    public static string CreateFingerprint(string licenseKey)
    {
        // A blank or whitespace-only key gives an empty fingerprint rather than throwing.
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return string.Empty;
        }

        string trimmed = licenseKey.Trim();
        // This keeps the last five characters after trimming, or the whole key if it is shorter; a
        // 3-character key is shown in full.
        int suffixLength = Math.Min(5, trimmed.Length);
        return trimmed[^suffixLength..];
    }
}
