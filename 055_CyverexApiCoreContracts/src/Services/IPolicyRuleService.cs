using System.Collections.Generic;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Contracts.Services
{
    /// <summary>
    /// The rules of one kind that the caller may see: all of them, or one looked up by id or name.
    /// </summary>
    public interface IPolicyRuleService<T> where T : PolicyRule
    {
        IEnumerable<T> GetAll(AuthenticationInfo authInfo);
        T Get(AuthenticationInfo authInfo, RuleLookupKey context);
    }
}
