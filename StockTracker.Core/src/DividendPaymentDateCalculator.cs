/*
 * Projects a recurring dividend date forward from an anchor: the anchor's month sets where the
 * cycle falls, and its day of month is reused, clamped in shorter months.
 */
using NodaTime;

namespace StockTracker;

/// <summary>
/// Calculates a recurring dividend payment date from a known anchor date.
/// </summary>
public static class DividendPaymentDateCalculator
{
    /// <summary>
    /// Gets the first estimated payment date on or after a reference date.
    /// </summary>
    public static LocalDate? GetNextEstimatedPaymentDate(
        DividendPaymentSchedule schedule,
        LocalDate anchorDate,
        LocalDate onOrAfter)
    {
        if (anchorDate == default || anchorDate == LocalDate.MinIsoValue)
        {
            return null;
        }

        if (schedule == DividendPaymentSchedule.Irregularly)
        {
            // Irregular schedules have no interval, so only the anchor itself can qualify.
            return anchorDate >= onOrAfter ? anchorDate : null;
        }

        int intervalMonths = GetIntervalMonths(schedule);
        // Unrecognized schedules map to zero and stop here, which keeps the modulo below from
        // dividing by zero.
        if (intervalMonths == 0)
        {
            return null;
        }

        int offset = (onOrAfter.Month - anchorDate.Month + 12) % 12;
        // Example: quarterly, anchor month 1 day 31, onOrAfter month 5 day 10: offset 4,
        // monthsUntilDue (3 - 1) % 3 = 2, giving month 7 day 31.
        int monthsUntilDue = (intervalMonths - (offset % intervalMonths)) % intervalMonths;
        LocalDate candidateMonth = onOrAfter.PlusMonths(monthsUntilDue);
        LocalDate candidateDate = CreateClampedDate(candidateMonth.Year, candidateMonth.Month, anchorDate.Day);

        // In a due month the anchor day can fall before onOrAfter's day, such as anchor day 15
        // with onOrAfter day 20, so one more interval is added.
        if (candidateDate < onOrAfter)
        {
            candidateMonth = candidateMonth.PlusMonths(intervalMonths);
            candidateDate = CreateClampedDate(candidateMonth.Year, candidateMonth.Month, anchorDate.Day);
        }

        return candidateDate;
    }

    private static int GetIntervalMonths(DividendPaymentSchedule schedule)
    {
        return schedule switch
        {
            DividendPaymentSchedule.Monthly => 1,
            DividendPaymentSchedule.Quarterly => 3,
            DividendPaymentSchedule.Semiannually => 6,
            DividendPaymentSchedule.Yearly => 12,
            _ => 0,
        };
    }

    internal static LocalDate CreateClampedDate(int year, int month, int day)
    {
        // Day 31 in a 30-day month becomes day 30.
        int daysInMonth = CalendarSystem.Iso.GetDaysInMonth(year, month);
        return new LocalDate(year, month, Math.Min(day, daysInMonth));
    }
}
