using System;
using System.Collections.Generic;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.PolicyManager.Common;
using AttrPolicyHelper = Cyverex.PolicyManager.Common.AttrPolicyHelper;

namespace Cyverex.Api.Core.Contracts.Services
{
    /// <summary>
    /// The admin objects the service holds (admin units, rules, groups, extensions and their settings), all of them or those a caller may see.
    /// </summary>
    public interface IAdminObjectsService
    {
        IReadOnlyDictionary<Guid, AdminUnitWebQuery> GetAllAdminUnits();
        IReadOnlyDictionary<Guid, PolicyRule> GetAllRules();
        IReadOnlyDictionary<Guid, PolicyRule> GetAllGroups();
        IEnumerable<PmExtension> GetAllExtensions();
        HashSet<string> GetEnabledExtensionIds();
        IEnumerable<ExtSetVal> GetExtensionSettings(string extId);
        UserResourcesAccessList GetResourcesAccessList(AuthenticationInfo authInfo);
        IEnumerable<AttrPolicyHelper.ScopeActionInfo> GetScopes(AuthenticationInfo authInfo);
        AttributePolicyHolder GetAttributePolicyInfo(AuthenticationInfo authInfo);
        IReadOnlyDictionary<Guid, AdminUnitWebQuery> GetAdminUnits(AuthenticationInfo authInfo);
        IReadOnlyDictionary<Guid, PolicyRule> GetRules(AuthenticationInfo authInfo);
        IReadOnlyDictionary<Guid, PolicyRule> GetGroups(AuthenticationInfo authInfo);
    }
}
