/*
 * Answers permission questions for a caller by combining two lookups from the injected
 * admin-objects service: the caller's role flags and the caller's list of scopes. Every check
 * first rejects null arguments with ArgumentNullException. Most checks then return true at once
 * when IsGlobalAdmin holds, so those roles skip scope matching entirely. The remaining checks scan
 * the scopes and succeed on the first scope whose Actions, WebQueries or DisabledPickers set
 * matches the rule's id. A null scope list yields false or an empty result. Admin units,
 * automation rules, runbooks, dynamic and restricted groups and post rules have no scope path and
 * depend on IsGlobalAdmin alone.
 */
namespace Cyverex.Api.Core.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Cyverex.Api.Core.Contracts.Security;
    using Cyverex.PolicyManager.Common;
    using AttrPolicyHelper = Cyverex.PolicyManager.Common.AttrPolicyHelper;
    using Misc = Cyverex.PolicyManager.Common.Misc;

    internal sealed class AccessCheckService : Contracts.Services.IAccessCheckService
    {
        /// <summary>
        /// Source of role flags, scopes and per-user rules; each check asks it again rather than
        /// keeping results in this class.
        /// </summary>
        private readonly Contracts.Services.IAdminObjectsService adminObjectsService;

        public AccessCheckService(Contracts.Services.IAdminObjectsService adminObjectsService)
        {
            this.adminObjectsService = adminObjectsService;
        }

        /// <summary>
        /// Returns true when the caller's role flags include any one of GlobalAdmin, HelpDesk or
        /// LicenseAdmin; a RoleType carrying only HelpDesk still counts. A null access list is
        /// treated as having no role and gives false, not an exception.
        /// </summary>
        public bool IsGlobalAdmin(AuthenticationInfo authInfo)
        {
            if (authInfo == null)
            {
                throw new ArgumentNullException("authInfo");
            }

            UserResourcesAccessList resList = this.adminObjectsService.GetResourcesAccessList(authInfo);
            if (resList == null)
            {
                return false;
            }

            if (resList.RoleType.HasFlag(RoleTypeEnum.GlobalAdmin) ||
                resList.RoleType.HasFlag(RoleTypeEnum.HelpDesk) ||
                resList.RoleType.HasFlag(RoleTypeEnum.LicenseAdmin))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Requires one and the same scope to list the rule's id among its Actions and queryId
        /// among its WebQueries. A match split across two scopes, with the id in one and the query
        /// in another, does not count.
        /// </summary>
        public bool IsWebActionAllowed(AuthenticationInfo authInfo, PSQueryPolicyRule rule, Guid queryId)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }

            if (authInfo == null)
            {
                throw new ArgumentNullException("authInfo");
            }

            if (this.IsGlobalAdmin(authInfo))
            {
                return true;
            }

            // Scopes are fetched only after the admin test fails, so admins never trigger this
            // lookup; the same order holds in the other scope-based checks.
            IEnumerable<AttrPolicyHelper.ScopeActionInfo> scopes = this.adminObjectsService.GetScopes(authInfo);
            if (scopes == null)
            {
                return false;
            }

            foreach (AttrPolicyHelper.ScopeActionInfo scopeInfo in scopes)
            {
                // A scope missing either set cannot satisfy the pair test, so it is passed over
                // instead of calling Contains on null.
                if (scopeInfo.Actions != null && scopeInfo.WebQueries != null)
                {
                    if (scopeInfo.Actions.Contains(rule.RuleId) && scopeInfo.WebQueries.Contains(queryId))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Allowed when any scope's WebQueries contains the rule's own id; Actions are not
        /// consulted here.
        /// </summary>
        public bool IsWebQueryAllowed(AuthenticationInfo authInfo, PSQueryPolicyRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }

            if (authInfo == null)
            {
                throw new ArgumentNullException("authInfo");
            }

            if (this.IsGlobalAdmin(authInfo))
            {
                return true;
            }

            IEnumerable<AttrPolicyHelper.ScopeActionInfo> scopes = this.adminObjectsService.GetScopes(authInfo);
            if (scopes == null)
            {
                return false;
            }

            foreach (AttrPolicyHelper.ScopeActionInfo scopeInfo in scopes)
            {
                if (scopeInfo.WebQueries != null)
                {
                    if (scopeInfo.WebQueries.Contains(rule.RuleId))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// This overload takes no query id. It succeeds when any scope's Actions contains the rule
        /// id, whatever web queries that scope grants. HasAnySelfServiceAccess relies on this form.
        /// </summary>
        public bool IsWebActionAllowed(AuthenticationInfo authInfo, PSQueryPolicyRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }

            if (authInfo == null)
            {
                throw new ArgumentNullException("authInfo");
            }

            if (this.IsGlobalAdmin(authInfo))
            {
                return true;
            }

            IEnumerable<AttrPolicyHelper.ScopeActionInfo> scopes = this.adminObjectsService.GetScopes(authInfo);
            if (scopes == null)
            {
                return false;
            }

            foreach (AttrPolicyHelper.ScopeActionInfo scopeInfo in scopes)
            {
                if (scopeInfo.Actions != null)
                {
                    if (scopeInfo.Actions.Contains(rule.RuleId))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Computes which of the rule's ReusableActions the caller may run. For a caller who is not
        /// an admin, an action is kept when some scope lists this rule among its WebQueries and
        /// lists the action among its Actions. DelimiterId entries are always dropped. Example:
        /// ReusableActions {A, DelimiterId, B} with one scope having WebQueries {rule} and Actions
        /// {B} gives {B}.
        /// </summary>
        public IEnumerable<Guid> AllowedWebqueryActions(AuthenticationInfo authInfo, PSQueryPolicyRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }

            if (authInfo == null)
            {
                throw new ArgumentNullException("authInfo");
            }

            // This test runs before the admin test, so even a global admin gets an empty result
            // when the rule has no reusable actions.
            if (rule.ReusableActions == null || !rule.ReusableActions.Any())
            {
                return Array.Empty<Guid>();
            }

            if (this.IsGlobalAdmin(authInfo))
            {
                // Admins receive the rule's own sequence as it stands, in its order and including
                // any DelimiterId entries, unlike the filtered set built below.
                return rule.ReusableActions;
            }

            IEnumerable<AttrPolicyHelper.ScopeActionInfo> scopes = this.adminObjectsService.GetScopes(authInfo);
            if (scopes == null)
            {
                return Array.Empty<Guid>();
            }

            // The set means an action granted through several matching scopes appears once in the
            // result, with no guaranteed order.
            var set = new HashSet<Guid>();
            foreach (AttrPolicyHelper.ScopeActionInfo scopeInfo in scopes)
            {
                if (scopeInfo.Actions != null && scopeInfo.WebQueries != null)
                {
                    if (scopeInfo.WebQueries.Contains(rule.RuleId))
                    {
                        foreach (Guid reusableAction in rule.ReusableActions)
                        {
                            if (reusableAction != Misc.SharedGuids.DelimiterId && scopeInfo.Actions.Contains(reusableAction) && !set.Contains(reusableAction))
                            {
                                set.Add(reusableAction);
                            }
                        }
                    }
                }
            }

            return set;
        }

        /// <summary>
        /// True when at least one predefined self-service rule id is found among the caller's rules
        /// as a PSQueryPolicyRule that passes IsWebActionAllowed. Any stops at the first such rule.
        /// Ids missing from the caller's rules, or mapped to another rule type, count as no access.
        /// </summary>
        public bool HasAnySelfServiceAccess(AuthenticationInfo authInfo)
        {
            if (authInfo == null)
            {
                throw new ArgumentNullException("authInfo");
            }

            IReadOnlyDictionary<Guid, PolicyRule> userRules = this.adminObjectsService.GetRules(authInfo);

            return Misc.SharedGuids.SSActionsRules.Any(g =>
            {
                PolicyRule rule;
                if (userRules.TryGetValue(g, out rule))
                {
                    if (rule is PSQueryPolicyRule psQuery)
                    {
                        return this.IsWebActionAllowed(authInfo, psQuery);
                    }
                }

                return false;
            });
        }

        /// <summary>
        /// Only the admin-role test decides; the admin unit is checked for null but not otherwise
        /// inspected.
        /// </summary>
        public bool IsAdminUnitAllowed(AuthenticationInfo authInfo, AdminUnitWebQuery adminUnit)
        {
            if (adminUnit == null)
            {
                throw new ArgumentNullException("adminUnit");
            }

            if (authInfo == null)
            {
                throw new ArgumentNullException("authInfo");
            }

            return this.IsGlobalAdmin(authInfo);
        }

        /// <summary>
        /// As in the checks below it, the rule must be non-null but takes no part in the decision,
        /// which rests on IsGlobalAdmin alone.
        /// </summary>
        public bool IsAutomationRuleAllowed(AuthenticationInfo authInfo, PolicyRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }

            if (authInfo == null)
            {
                throw new ArgumentNullException("authInfo");
            }

            return this.IsGlobalAdmin(authInfo);
        }

        public bool IsRunbookAllowed(AuthenticationInfo authInfo, PolicyRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }

            if (authInfo == null)
            {
                throw new ArgumentNullException("authInfo");
            }

            return this.IsGlobalAdmin(authInfo);
        }

        public bool IsDynamicGroupAllowed(AuthenticationInfo authInfo, PolicyRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }

            if (authInfo == null)
            {
                throw new ArgumentNullException("authInfo");
            }

            return this.IsGlobalAdmin(authInfo);
        }

        public bool IsRestrictedGroupAllowed(AuthenticationInfo authInfo, PolicyRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }

            if (authInfo == null)
            {
                throw new ArgumentNullException("authInfo");
            }

            return this.IsGlobalAdmin(authInfo);
        }

        /// <summary>
        /// The test is inverted: the picker is allowed once any one scope has no DisabledPickers
        /// set or does not list this rule's id there. It is therefore denied only when every scope
        /// disables it. An empty scope list also denies, because the loop never runs.
        /// </summary>
        public bool IsObjectPickerAllowed(AuthenticationInfo authInfo, PolicyRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }

            if (authInfo == null)
            {
                throw new ArgumentNullException("authInfo");
            }

            if (this.IsGlobalAdmin(authInfo))
            {
                return true;
            }

            IEnumerable<AttrPolicyHelper.ScopeActionInfo> scopes = this.adminObjectsService.GetScopes(authInfo);
            if (scopes == null)
            {
                return false;
            }

            foreach (AttrPolicyHelper.ScopeActionInfo scopeInfo in scopes)
            {
                if (scopeInfo.DisabledPickers == null || !scopeInfo.DisabledPickers.Contains(rule.RuleId))
                {
                    return true;
                }
            }

            return false;
        }

        public bool IsPostRuleAllowed(AuthenticationInfo authInfo, PolicyRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }

            if (authInfo == null)
            {
                throw new ArgumentNullException("authInfo");
            }

            return this.IsGlobalAdmin(authInfo);
        }
    }
}
