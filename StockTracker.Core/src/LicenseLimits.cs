namespace StockTracker;

/// <summary>
/// Defines free-version limits and checks limits against a license state.
/// </summary>
public sealed class LicenseLimits
{
    /// <summary>
    /// Maximum number of saved positions in Free mode.
    /// </summary>
    public const int FreePositionLimit = 5;

    /// <summary>
    /// Maximum number of activation uses.
    /// </summary>
    public const int ActivationLimit = 5;

    /// <summary>
    /// Returns whether positions can be added without exceeding the active limit.
    /// </summary>
    public bool CanAddPositions(LicenseStatus status, int currentCount, int addCount)
    {
        // A null status counts as unlicensed.
        if (status?.IsLicensed == true)
        {
            return true;
        }

        // Adding zero or fewer positions is always allowed, even when the limit is already
        // exceeded; otherwise the total after adding may reach the limit (5) but not go past it.
        return addCount <= 0 || currentCount + addCount <= FreePositionLimit;
    }

    /// <summary>
    /// Returns whether quote, dividend, and refresh actions should run.
    /// </summary>
    public bool CanFetchMarketData(LicenseStatus status, int positionCount)
    {
        // A free user holding more than the limit, for example 6 positions, is blocked from
        // refreshing until it is back at 5 or fewer.
        return status?.IsLicensed == true || positionCount <= FreePositionLimit;
    }
}
