/*
 * Specializes the policy-rule base for runbooks, drawing PSQueryPolicyRule candidates from the
 * caller's rules and checking access per runbook. GetAllRunbookRules instead merges every rule and
 * every group from the admin objects service into one dictionary, without using the caller's
 * identity.
 */
using System;
using System.Collections.Generic;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Services;
using Cyverex.Api.Graph.Contracts.Exceptions;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Services
{
    internal sealed class RunbookService : PolicyRuleService<PSQueryPolicyRule>, IRunbookService
    {
        public RunbookService(IAccessCheckService accessCheckService, IAdminObjectsService adminObjectsService)
            : base( accessCheckService, adminObjectsService)
        {
        }

        public IReadOnlyDictionary<Guid, PolicyRule> GetAllRunbookRules(AuthenticationInfo authInfo)
        {
            Dictionary<Guid, PolicyRule> netRules = new Dictionary<Guid, PolicyRule>();

            foreach (var rule in adminObjectsService.GetAllRules())
            {
                netRules[rule.Key] = rule.Value;
            }
            // Groups are copied after rules by indexer assignment, so a group that shares a key
            // with a rule replaces it instead of throwing as Add would.
            foreach (var rule in adminObjectsService.GetAllGroups())
            {
                netRules[rule.Key] = rule.Value;
            }

            return netRules;
        }

        protected override bool FilterRule (PSQueryPolicyRule rule) => !Converters.AdminToODataConvertUtils.IsRunbook(rule);

        protected override IReadOnlyDictionary<Guid, PolicyRule> GetAllInternal(AuthenticationInfo authInfo)
            => adminObjectsService.GetRules(authInfo);

        protected override bool RuleAllowed(AuthenticationInfo authInfo, PSQueryPolicyRule rule)
            => accessCheckService.IsRunbookAllowed(authInfo, rule);
    }
}
