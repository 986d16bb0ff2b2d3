using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.Core.Contracts.Providers
{
    /// <summary>
    /// Managed Active Directory domains, read and changed through the shared admin object contract.
    /// </summary>
    public interface IManagedDomainProvider : IAdminObjectProvider<managedDomain>
    {
    }
}
