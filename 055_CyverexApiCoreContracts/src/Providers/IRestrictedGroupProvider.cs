/*
 * Provider for restrictedGroup objects that can also run one group by string id, returning a bool.
 */
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.Api.Core.Contracts.Security;

namespace Cyverex.Api.Core.Contracts.Providers
{
    public interface IRestrictedGroupProvider : IAdminObjectProvider<restrictedGroup>
    {
        bool RunGroup(AuthenticationInfo authInfo, string id);
    }
}
