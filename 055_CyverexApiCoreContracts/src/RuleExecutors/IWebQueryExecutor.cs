/*
 * Previews a web query's results by rule Guid and search text. The longer overload adds a view, a
 * web action and a reference attribute name.
 */
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;
using System;
using System.Linq;

namespace Cyverex.Api.Core.Contracts.RuleExecutors
{
    public interface IWebQueryExecutor
    {
        IQueryable<queryResult> PreviewWebQuery(AuthenticationInfo authInfo, Guid ruleId, string searchText);
        IQueryable<queryResult> PreviewWebQuery(AuthenticationInfo authInfo, Guid ruleId, Guid viewId, Guid webActionId, string searchText, string referenceAttributeName);
    }
}
