using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.Core.Contracts.Providers
{
    /// <summary>
    /// Post rules, read and changed through the shared admin object contract.
    /// </summary>
    public interface IPostRuleProvider : IAdminObjectProvider<postRule>
    {
    }
}
