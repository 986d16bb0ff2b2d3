/*
 * Specializes the policy-rule base for post rules. Candidates come from the caller's rules via
 * GetRules, and only PSQueryPolicyRule instances that the conversion utilities classify as post
 * rules are kept. Single lookups are decided by the access service's post-rule check.
 */
using System;
using System.Collections.Generic;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Services;
using Cyverex.PolicyManager.Common;
using Converter = Cyverex.Api.Core.Converters.AdminToODataConvertUtils;

namespace Cyverex.Api.Core.Services
{
    internal sealed class PostRuleService : PolicyRuleService<PSQueryPolicyRule>, IPostRuleService
    {
        public PostRuleService(IAccessCheckService accessCheckService, IAdminObjectsService adminObjectsService)
            : base(accessCheckService, adminObjectsService)
        {
        }

        /// <summary>
        /// Negated because the base drops every rule for which this returns true.
        /// </summary>
        protected override bool FilterRule(PSQueryPolicyRule rule) => !Converter.IsPostRule(rule);

        protected override IReadOnlyDictionary<Guid, PolicyRule> GetAllInternal(AuthenticationInfo authInfo)
            => adminObjectsService.GetRules(authInfo);

        protected override bool RuleAllowed(AuthenticationInfo authInfo, PSQueryPolicyRule rule)
            => accessCheckService.IsPostRuleAllowed(authInfo, rule);
    }
}
