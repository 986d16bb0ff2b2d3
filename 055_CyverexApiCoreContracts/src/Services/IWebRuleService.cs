using System;
using System.Collections.Generic;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.Api.Core.Contracts.Services
{
    /// <summary>
    /// The web queries and web actions a caller may see, and their lookups by id or name.
    /// </summary>
    public interface IWebRuleService
    {
        IEnumerable<PSQueryPolicyRule> GetWebQueries(AuthenticationInfo authInfo);
        IEnumerable<PSQueryPolicyRule> GetWebActions(AuthenticationInfo authInfo);
        PSQueryPolicyRule GetWebActionWithContext(AuthenticationInfo authInfo, WebRuleContext context);
        PSQueryPolicyRule GetWebActionWithContext(AuthenticationInfo authInfo, WebRuleContext context, out PSQueryPolicyRule webQuery);
        PSQueryPolicyRule GetWebQuery(AuthenticationInfo authInfo, WebRuleContext context);
        PSQueryPolicyRule GetWebAction(AuthenticationInfo authInfo, WebRuleContext context);
        IEnumerable<PSQueryPolicyRule> GetWebQueryActions(AuthenticationInfo authInfo, Guid webQueryId);
        IEnumerable<PSQueryPolicyRule> GetAdminUnitQueries(AuthenticationInfo authInfo, Guid adminUnitId);
    }
}
