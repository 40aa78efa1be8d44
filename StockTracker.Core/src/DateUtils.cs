namespace StockTracker;

/// <summary>
/// Utility class for date-related conversions and calculations.
/// </summary>
public static class DateUtils
{
    /// <summary>
    /// Converts a date into its quarter component.
    /// </summary>
    /// <param name="date">The date to evaluate.</param>
    /// <returns>The zero-based quarter number for the supplied date.</returns>
    public static int QuarterFromDate(DateOnly date)
    {
        // Every month from 1 to 12 matches one branch below, so the starting value of 0 is only
        // what is returned if none matches.
        var quarter = 0;
        var month = date.Month;

        // Quarters are zero-based: January to March gives 0, October to December gives 3.
        if (month is >= 1 and <= 3)
        {
            quarter = 0;
        }
        else if (month is >= 4 and <= 6)
        {
            quarter = 1;
        }
        else if (month is >= 7 and <= 9)
        {
            quarter = 2;
        }
        else if (month is >= 10 and <= 12)
        {
            quarter = 3;
        }

        return quarter;
    }

    /// <summary>
    /// Gets the quarter for the current date.
    /// </summary>
    /// <returns>The zero-based quarter number for today in the local time zone.</returns>
    public static int CurrentQuarter()
    {
        // This uses the local clock, so near midnight on a quarter boundary the result depends on
        // the machine's time zone.
        var date = DateOnly.FromDateTime(DateTime.Now);
        return QuarterFromDate(date);
    }

    /// <summary>
    /// Gets the position in the quarter for the provided month of the year
    /// </summary>
    /// <param name="yearMonth">The month of the year, from 1 to 12.</param>
    /// <returns>The month's position within its quarter.</returns>
    public static QuarterMonth QuarterMonthFromYearMonth(int yearMonth)
    {
        // Any value outside the listed months, including out-of-range input, falls to First.
        return yearMonth switch
        {
            2 or 5 or 8 or 11 => QuarterMonth.Second,
            3 or 6 or 9 or 12 => QuarterMonth.Third,
            _ => QuarterMonth.First,
        };
    }

    /// <summary>
    /// Gets the month of the year from the quarter and the month's position in it
    /// </summary>
    /// <param name="quarter">The zero-based quarter number.</param>
    /// <param name="quarterMonth">The month's position within the quarter.</param>
    /// <returns>The month of the year, from 1 to 12.</returns>
    public static int YearMonthFromQuarterMonth(int quarter, QuarterMonth quarterMonth)
    {
        // The quarter is zero-based and the enum value is taken as the zero-based month offset;
        // for example quarter 2 with the third month gives 2*3+2+1 = 9 (September).
        return (quarter * 3) + (int)quarterMonth + 1;
    }
}
