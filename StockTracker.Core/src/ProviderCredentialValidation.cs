/*
 * Checks a credential set against a schema and collects each required field that lacks a non-blank
 * value. IsComplete is true only when that list is empty.
 */
using System.Collections.Generic;

namespace StockTracker
{
    public static class ProviderCredentialValidation
    {
        public static IReadOnlyList<string> GetMissingRequiredFields(
            ProviderCredentialSchema schema,
            ProviderCredentialSet credentials)
        {
            var missing = new List<string>();

            foreach (var field in schema.Fields)
            {
                if (!field.IsRequired)
                {
                    continue;
                }

                // A null credential set makes every required field count as missing.
                if (credentials is null || !credentials.HasValue(field.Key))
                {
                    // Reports the label for display, and uses the key when the label is blank.
                    missing.Add(string.IsNullOrWhiteSpace(field.Label) ? field.Key : field.Label);
                }
            }

            return missing;
        }

        public static bool IsComplete(ProviderCredentialSchema schema, ProviderCredentialSet credentials)
        {
            return GetMissingRequiredFields(schema, credentials).Count == 0;
        }
    }
}
