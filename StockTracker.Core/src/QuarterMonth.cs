/*
 * Names the first, second or third month of a quarter.
 */
namespace StockTracker;

public enum QuarterMonth
{
    First,
    Second,
    Third
}
