/*
 * Chooses whether a portfolio import replaces or merges.
 */
namespace StockTracker;

public enum PortfolioImportMode
{
    Replace,
    Merge
}
