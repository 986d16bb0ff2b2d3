/*
 * Provider for costSavings objects, plus a call returning a single details object for the caller.
 */
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.Core.Contracts.Providers
{
    public interface ICostSavingsProvider : IAdminObjectProvider<costSavings>
    {
        costSavings GetCostSavingsDetails(AuthenticationInfo authInfo);
    }
}
