using System;
using System.Collections.Generic;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Contracts.Services
{
    /// <summary>
    /// The runbooks a caller may see.
    /// </summary>
    public interface IRunbookService : IPolicyRuleService<PSQueryPolicyRule>
    {
        IReadOnlyDictionary<Guid, PolicyRule> GetAllRunbookRules(AuthenticationInfo authInfo);
    }
}
