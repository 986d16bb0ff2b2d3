/*
 * Provider for automationRule objects that can also run one by string id, reporting a bool.
 */
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.Api.Core.Contracts.Security;

namespace Cyverex.Api.Core.Contracts.Providers
{
    public interface IAutomationRuleProvider : IAdminObjectProvider<automationRule>
    {
        bool RunRule(AuthenticationInfo authInfo, string id);
    }
}
