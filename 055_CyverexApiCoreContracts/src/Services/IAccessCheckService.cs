using System;
using System.Collections.Generic;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Contracts.Services
{
    /// <summary>
    /// What a caller may see and run: admin units, web queries and actions, rules of each kind, self-service.
    /// </summary>
    public interface IAccessCheckService
    {
        bool IsGlobalAdmin(AuthenticationInfo authInfo);
        bool IsWebActionAllowed(AuthenticationInfo authInfo, PSQueryPolicyRule rule, Guid queryId);
        bool IsWebQueryAllowed(AuthenticationInfo authInfo, PSQueryPolicyRule rule);
        bool IsWebActionAllowed(AuthenticationInfo authInfo, PSQueryPolicyRule rule);
        IEnumerable<Guid> AllowedWebqueryActions(AuthenticationInfo authInfo, PSQueryPolicyRule rule);
        bool HasAnySelfServiceAccess(AuthenticationInfo authInfo);
        bool IsAdminUnitAllowed(AuthenticationInfo authInfo, AdminUnitWebQuery adminUnit);
        bool IsAutomationRuleAllowed(AuthenticationInfo authInfo, PolicyRule rule);
        bool IsRunbookAllowed(AuthenticationInfo authInfo, PolicyRule rule);
        bool IsDynamicGroupAllowed(AuthenticationInfo authInfo, PolicyRule rule);
        bool IsRestrictedGroupAllowed(AuthenticationInfo authInfo, PolicyRule rule);
        bool IsObjectPickerAllowed(AuthenticationInfo authInfo, PolicyRule rule);
        bool IsPostRuleAllowed(AuthenticationInfo authInfo, PolicyRule rule);
    }
}
