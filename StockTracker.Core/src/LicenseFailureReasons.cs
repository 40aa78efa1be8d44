/*
 * Holds a shared message text for reporting a disabled license.
 */
namespace StockTracker;

public static class LicenseFailureReasons
{
    public const string LicenseDisabled = "License is disabled.";
}
