/*
 * Separates a free mode from a licensed mode in two values.
 */
namespace StockTracker;

public enum LicenseMode
{
    Free,
    Licensed
}
