/*
 * Eleven position fields for spreadsheets, from symbol and prices through dividend data to quote
 * type.
 */
namespace StockTracker;

public enum SpreadsheetPositionField
{
    Symbol,
    Shares,
    CurrentPrice,
    PurchasePrice,
    CostBasis,
    PreviousClose,
    DividendPerShare,
    DividendYield,
    DividendSchedule,
    DividendDate,
    QuoteType
}
