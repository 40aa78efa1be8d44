/*
 * Orders positions by dividend schedule first. Within a schedule, it orders by where the dividend
 * date falls in that schedule, then by symbol without regard to case. The object overload lets
 * non-generic sorting use it, and it falls back to text order for values that are not positions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NodaTime;

namespace StockTracker
{
    public class PositionSorter : IComparer<Position>, IComparer
    {
        public int Compare(Position x, Position y)
        {
            // The same reference counts as equal, and this includes two nulls.
            if (ReferenceEquals(x, y))
            {
                return 0;
            }
            if (x is null)
            {
                return -1;
            } // null is less than
              // anything
            if (y is null)
            {
                return 1;
            } // anything is greater
              // than null

            int compare;

            // compare by schedule first.
            compare = x.DividendSchedule.CompareTo(y.DividendSchedule);
            if (compare != 0)
            {
                return compare;
            }

            // are they dividend payers?
            switch (x.DividendSchedule)
            {
                case DividendPaymentSchedule.Monthly:
                    // Monthly payers compare only the day of the month and ignore month and year,
                    // so a payer on the 5th sorts before one on the 20th in any month.
                    compare = x.DividendDate.Day.CompareTo(y.DividendDate.Day);
                    if (compare != 0)
                    {
                        return compare;
                    }

                    return string.Compare(x.Symbol, y.Symbol, StringComparison.OrdinalIgnoreCase);

                case DividendPaymentSchedule.Quarterly:
                    // Quarterly payers compare month, then day, and ignore the year, so a March 15
                    // date sorts before a June 1 date in any year.
                    compare = x.DividendDate.Month.CompareTo(y.DividendDate.Month);
                    if (compare != 0)
                    {
                        return compare;
                    }

                    compare = x.DividendDate.Day.CompareTo(y.DividendDate.Day);
                    if (compare != 0)
                    {
                        return compare;
                    }

                    return string.Compare(x.Symbol, y.Symbol, StringComparison.OrdinalIgnoreCase);

                default: // something else
                    // Any other schedule compares the full date, year included, so two positions
                    // with the same day and month but different years still come apart here.
                    compare = x.DividendDate.CompareTo(y.DividendDate);
                    if (compare != 0)
                    {
                        return compare;
                    }

                    return string.Compare(x.Symbol, y.Symbol, StringComparison.OrdinalIgnoreCase);
            }
        }

        public int Compare(object x, object y)
        {
            // Two positions go to the typed comparison. Any other pair goes through the null
            // checks below, then to text comparison.
            if (x is Position positionX && y is Position positionY)
            {
                return Compare(positionX, positionY);
            }

            if (x is null && y is null)
            {
                return 0;
            }

            if (x is null)
            {
                return -1;
            }

            if (y is null)
            {
                return 1;
            }

            // A mixed pair, or a pair that is not positions, is ordered by its ToString text,
            // ignoring case.
            return string.Compare(x.ToString(), y.ToString(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
