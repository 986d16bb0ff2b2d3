/*
 * Provider for runbook objects that can also run one by string id.
 */
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.Core.Contracts.Providers
{
    public interface IRunbookProvider : IAdminObjectProvider<runbook>
    {
        bool RunRule(AuthenticationInfo authInfo, string id);
    }
}
