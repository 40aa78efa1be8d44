/*
 * Holds the credential values entered for a provider, keyed by field key.
 */
using System;
using System.Collections.Generic;

namespace StockTracker
{
    public sealed class ProviderCredentialSet
    {
        public string ProviderId { get; set; } = String.Empty;

        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();

        public string GetValue(string key)
        {
            // A key that is absent gives an empty string rather than an exception.
            return Values.TryGetValue(key, out var value) ? value : String.Empty;
        }

        public bool HasValue(string key)
        {
            // A value made only of whitespace counts as absent.
            return !String.IsNullOrWhiteSpace(GetValue(key));
        }
    }
}
