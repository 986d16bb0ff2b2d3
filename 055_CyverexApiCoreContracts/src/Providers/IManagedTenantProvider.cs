using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.Core.Contracts.Providers
{
    /// <summary>
    /// Managed Office 365 tenants, read and changed through the shared admin object contract.
    /// </summary>
    public interface IManagedTenantProvider : IAdminObjectProvider<managedTenant>
    {
    }
}
