/*
 * Asynchronous contract to get, save, delete and check credential sets by provider id.
 */
namespace StockTracker;

public interface IProviderCredentialStore
{
    Task<ProviderCredentialSet> GetAsync(string providerId);

    Task SaveAsync(ProviderCredentialSet credentials);

    Task DeleteAsync(string providerId);

    Task<bool> HasCredentialsAsync(string providerId);
}
