/*
 * Carries the outcome of a portfolio import: the format used, the imported positions, any
 * warnings, and how many rows were left out.
 */
using System.Collections.Generic;
using System.Linq;

namespace StockTracker
{
    public sealed class PortfolioImportResult
    {
        public PortfolioImportResult(PortfolioImportFormat format, IEnumerable<Position> positions, IEnumerable<string> warnings, int skippedRows)
        {
            Format = format;
            // Both sequences are copied to arrays, so later changes to the sources don't alter
            // this result.
            Positions = positions.ToArray();
            Warnings = warnings.ToArray();
            SkippedRows = skippedRows;
        }

        public PortfolioImportFormat Format { get; }

        public IReadOnlyList<Position> Positions { get; }

        public IReadOnlyList<string> Warnings { get; }

        public int SkippedRows { get; }
    }
}
