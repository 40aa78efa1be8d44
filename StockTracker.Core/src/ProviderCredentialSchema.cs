/*
 * Lists the credential fields a provider needs. None builds a schema with no fields for a provider
 * that needs no credentials.
 */
using System;

namespace StockTracker
{
    public sealed class ProviderCredentialSchema
    {
        public string ProviderId { get; set; } = String.Empty;

        public ProviderCredentialField[] Fields { get; set; } = Array.Empty<ProviderCredentialField>();

        /// <summary>
        /// False for a schema built by None.
        /// </summary>
        public bool HasFields => Fields.Length > 0;

        public string DocumentationUrl { get; set; } = String.Empty;

        public static ProviderCredentialSchema None(string providerId) =>
            new ProviderCredentialSchema
            {
                ProviderId = providerId,
                Fields = Array.Empty<ProviderCredentialField>()
            };
    }
}
