using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.Core.Contracts.Providers
{
    /// <summary>
    /// The service's common details, read through the shared admin object contract.
    /// </summary>
    public interface ICommonDetailsProvider : IAdminObjectProvider<commonDetails>
    {
    }
}
