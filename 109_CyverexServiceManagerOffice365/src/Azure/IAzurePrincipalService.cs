/*
 * Declares principal lookup by tenant and id, either with an explicit type or, in the two-argument
 * form, without one.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.Azure;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Azure
{
    /// <summary>
    /// Provides functionality to lookup azure principals.
    /// </summary>
    public interface IAzurePrincipalService
    {
        Task<azurePrincipal> LookupAsync(string tenantId, string id, string type);
        Task<azurePrincipal> LookupAsync(string tenantId, string id);
    }
}
