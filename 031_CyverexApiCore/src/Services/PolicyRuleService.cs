/*
 * Base for services that expose one subtype of PolicyRule. A subclass supplies the source
 * dictionary, a filter that drops rules of the right type but the wrong kind, and a per-caller
 * access check. GetAll lists every rule of type T that passes the filter without any access check.
 * Get finds a single rule by id or name and only then asks RuleAllowed, throwing
 * SecurityAccessDeniedException when it is denied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Security;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Services;
using Cyverex.Api.Graph.Contracts.Exceptions;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Services
{
    internal abstract class PolicyRuleService<T> : IPolicyRuleService<T> where T: PolicyRule
    {
        protected readonly IAccessCheckService accessCheckService;
        protected readonly IAdminObjectsService adminObjectsService;

        protected abstract IReadOnlyDictionary<Guid, PolicyRule> GetAllInternal(AuthenticationInfo authInfo);

        /// <summary>
        /// Returning true hides the rule; GetAll and FindRule keep only rules for which this is
        /// false.
        /// </summary>
        protected abstract bool FilterRule(T rule);

        protected abstract bool RuleAllowed(AuthenticationInfo authInfo, T rule);

        public PolicyRuleService(IAccessCheckService accessCheckService, IAdminObjectsService adminObjectsService)
        {
            this.accessCheckService = accessCheckService;
            this.adminObjectsService = adminObjectsService;
        }

        public virtual IEnumerable<T> GetAll(AuthenticationInfo authInfo)
        {
            IReadOnlyDictionary<Guid, PolicyRule> allRules = GetAllInternal(authInfo);

            var netRules = new List<T>();
            foreach (var rule in allRules.Values)
            {
                if (rule is T typedRule && !FilterRule(typedRule))
                {
                    netRules.Add(typedRule);
                }
            }

            return netRules;
        }

        /// <summary>
        /// A missing or filtered-out rule gives null, while a found and visible rule that fails
        /// RuleAllowed throws, so callers can tell absent from forbidden.
        /// </summary>
        public virtual T Get(AuthenticationInfo authInfo, RuleLookupKey context)
        {
            IReadOnlyDictionary<Guid, PolicyRule> allRules = GetAllInternal(authInfo);

            T rule = FindRule(allRules, context.Id, context.Name);
            if (rule == null)
                return null;

            if (!RuleAllowed(authInfo, rule))
                throw new SecurityAccessDeniedException();

            return rule;
        }

        protected T FindRule(IReadOnlyDictionary<Guid, PolicyRule> allRules, Guid? id, string name)
        {
            PolicyRule rule = null;

            // The id takes precedence and the name is then ignored; with neither given, rule stays
            // null and the method returns null.
            if (id.HasValue)
            {
                if (!allRules.TryGetValue(id.Value, out rule) || rule == null)
                    return null;
            }
            else if (name != null)
            {
                var selection =
                    from r in allRules.Values
                    where StringComparer.OrdinalIgnoreCase.Equals(r.Name, name)
                    select r;

                // Names are compared case-insensitively over all rules of any type, so rules named
                // "Foo" and "FOO" throw here even if only one of them is a T.
                if (selection.Count() > 1)
                    throw new MultipleObjectsFoundException(name);

                rule = selection.FirstOrDefault();
            }

            if (!(rule is T typedRule) || FilterRule(typedRule))
                return null;

            return typedRule;
        }
    }
}
