using System;
using System.Collections.Generic;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Services;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Contracts.Services
{
    public interface IRunbookService : IPolicyRuleService<PSQueryPolicyRule>
    {
        IReadOnlyDictionary<Guid, PolicyRule> GetAllRunbookRules(AuthenticationInfo authInfo);
    }
}
