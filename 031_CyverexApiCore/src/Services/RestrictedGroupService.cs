/*
 * Specializes the policy-rule base for restricted groups. Candidates come from the caller's groups
 * via GetGroups, and only PSGroupPolicyRule instances recognized as restricted groups survive. A
 * lookup by id or name is then judged by the restricted-group access test.
 */
using System;
using System.Collections.Generic;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Services;
using Cyverex.PolicyManager.Common;
using Converter = Cyverex.Api.Core.Converters.AdminToODataConvertUtils;

namespace Cyverex.Api.Core.Services
{
    internal sealed class RestrictedGroupService : PolicyRuleService<PSGroupPolicyRule>, IRestrictedGroupService
    {
        public RestrictedGroupService(IAccessCheckService accessCheckService, IAdminObjectsService adminObjectsService)
            : base(accessCheckService, adminObjectsService)
        {
        }
        protected override bool FilterRule(PSGroupPolicyRule rule) => !Converter.IsRestrictedGroup(rule);

        /// <summary>
        /// Reads groups rather than rules, so lookups never see entries returned by GetRules.
        /// </summary>
        protected override IReadOnlyDictionary<Guid, PolicyRule> GetAllInternal(AuthenticationInfo authInfo)
            => adminObjectsService.GetGroups(authInfo);

        protected override bool RuleAllowed(AuthenticationInfo authInfo, PSGroupPolicyRule rule)
            => accessCheckService.IsRestrictedGroupAllowed(authInfo, rule);
    }
}
