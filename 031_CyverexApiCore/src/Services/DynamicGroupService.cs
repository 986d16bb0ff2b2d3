/*
 * Specializes PolicyRuleService for dynamic groups of type PSGroupPolicyRule. It reads from the
 * caller's group dictionary rather than from rules, and leaves permission to the dynamic group
 * check, which depends only on the caller's role flags.
 */
namespace Cyverex.Api.Core.Services
{
    using System;
    using System.Collections.Generic;
    using Cyverex.Api.Core.Contracts.Security;
    using Cyverex.Api.Core.Converters;
    using Cyverex.PolicyManager.Common;

    internal sealed class DynamicGroupService : PolicyRuleService<PSGroupPolicyRule>, Contracts.Services.IDynamicGroupService
    {
        public DynamicGroupService(Contracts.Services.IAccessCheckService accessCheckService, Contracts.Services.IAdminObjectsService adminObjectsService)
            : base(accessCheckService, adminObjectsService)
        {            
        }

        /// <summary>
        /// Returns true for groups that AdminToODataConvertUtils does not classify as dynamic
        /// groups.
        /// </summary>
        protected override bool FilterRule(PSGroupPolicyRule rule)
        {
            return !AdminToODataConvertUtils.IsDynamicGroup(rule);
        }

        protected override IReadOnlyDictionary<Guid, PolicyRule> GetAllInternal(AuthenticationInfo authInfo)
        {
            return this.adminObjectsService.GetGroups(authInfo);
        }

        protected override bool RuleAllowed(AuthenticationInfo authInfo, PSGroupPolicyRule rule)
        {
            return this.accessCheckService.IsDynamicGroupAllowed(authInfo, rule);
        }
    }
}
