using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.Core.Contracts.Providers
{
    /// <summary>
    /// Admin units, read and changed through the shared admin object contract.
    /// </summary>
    public interface IAdminUnitProvider : IAdminObjectProvider<adminUnit>
    {
    }
}
