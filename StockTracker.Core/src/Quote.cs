/*
 * Holds a price snapshot made of the current price, the previous close and a dividend date, kept
 * in public fields anyone can change.
 */
using NodaTime;

namespace StockTracker
{
    public class Quote
    {
        public decimal currentPrice;

        public decimal previousClose;

        public LocalDate dividendDate;

        /// <summary>
        /// Leaves both prices at zero and the date at its default value.
        /// </summary>
        public Quote()
        {
        }

        public Quote(decimal current, decimal previous)
        {
            currentPrice = current;
            previousClose = previous;
        }
    }
}
