/*
 * Marks a quote as stock or crypto, and writes it to JSON as its name string.
 */
using System.Text.Json.Serialization;

namespace StockTracker;

[JsonConverter(typeof(JsonStringEnumConverter<QuoteProviderType>))]
public enum QuoteProviderType
{
    Stock,
    Crypto
}
