/*
 * Specializes PolicyRuleService for automation rules of type PSQueryPolicyRule. It reads the
 * caller's rules from IAdminObjectsService and leaves permission to the automation rule check,
 * which depends only on the caller's role flags.
 */
namespace Cyverex.Api.Core.Services
{
    using System;
    using System.Collections.Generic;
    using Cyverex.Api.Core.Contracts.Security;
    using Cyverex.Api.Core.Converters;
    using Cyverex.PolicyManager.Common;

    internal sealed class AutomationRuleService : PolicyRuleService<PSQueryPolicyRule>, Contracts.Services.IAutomationRuleService
    {
        public AutomationRuleService(Contracts.Services.IAccessCheckService accessCheckService, Contracts.Services.IAdminObjectsService adminObjectsService)
            : base(accessCheckService, adminObjectsService)
        {            
        }

        /// <summary>
        /// Returns true for rules that AdminToODataConvertUtils does not classify as automation
        /// rules.
        /// </summary>
        protected override bool FilterRule(PSQueryPolicyRule rule)
        {
            return !AdminToODataConvertUtils.IsAutomationRule(rule);
        }

        protected override IReadOnlyDictionary<Guid, PolicyRule> GetAllInternal(AuthenticationInfo authInfo)
        {
            // Automation rules come from the caller's rule dictionary, not the group dictionary.
            return this.adminObjectsService.GetRules(authInfo);
        }

        protected override bool RuleAllowed(AuthenticationInfo authInfo, PSQueryPolicyRule rule)
        {
            return this.accessCheckService.IsAutomationRuleAllowed(authInfo, rule);
        }
    }
}
