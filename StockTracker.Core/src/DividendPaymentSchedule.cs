/*
 * Dividend payment frequencies, written to and read from JSON as member names rather than numbers.
 */
using NodaTime;

namespace StockTracker;

[System.Text.Json.Serialization.JsonConverter(
    typeof(System.Text.Json.Serialization.JsonStringEnumConverter<DividendPaymentSchedule>))]
public enum DividendPaymentSchedule
{
    Monthly,
    Quarterly,
    Yearly,
    Semiannually,
    Irregularly,
    None
}
