/*
 * Describes one credential input that a provider asks for: its lookup key, the text shown to the
 * user, and whether it is required or should be hidden.
 */
using System;

namespace StockTracker
{
    public sealed class ProviderCredentialField
    {
        public string Key { get; set; } = String.Empty;

        public string Label { get; set; } = String.Empty;

        public string HelpText { get; set; } = String.Empty;

        public bool IsRequired { get; set; }

        public bool IsSecret { get; set; }

        public string DocumentationUrl { get; set; } = String.Empty;
    }
}
