using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Configuration.Contracts;

/// <summary>
/// Represents a service for retrieving credentials and tenant data from the database.
/// </summary>
public interface ICredentialService
{
    /// <summary>
    /// Retrieves the domain admin credential (with password) based on the given ID.
    /// </summary>
    /// <param name="id">The ID of the credential.</param>
    /// <returns>The domain admin credential.</returns>
    Task<DomainCredentials> GetDomainCredentialAsync(string id);

    /// <summary>
    /// Retrieves the credential based on the given ID.
    /// </summary>
    /// <param name="id">The ID of the credential.</param>
    /// <returns>The credential.</returns>
    Task<TenantCredentials> GetTenantCredentialAsync(string id, serviceType type = serviceType.azureAD);

    /// <summary>
    /// Retrieves all credentials that have the same credential name as the given ID.
    /// </summary>
    /// <param name="id">The account name of the principal associated with the credential.</param>
    /// <returns>The credentials.</returns>
    Task<TenantCredentials[]> GetTenantCredentialsAsync(string id);
}
