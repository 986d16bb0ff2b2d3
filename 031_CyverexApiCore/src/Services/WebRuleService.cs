/*
 * Resolves web queries and web actions, which are both PSQueryPolicyRule instances told apart by
 * the conversion utilities, and applies the access service to them. GetWebQueries, GetWebActions
 * and GetAdminUnitQueries start from the caller's own rules and keep only those whose source
 * extension is enabled. Lookups by id or name search every rule and throw
 * SecurityAccessDeniedException when the caller may not use the match. The reserved self-service
 * query id and the predefined profile-and-password admin unit are handled separately, using a
 * query from SelfServiceAdminUnit and a fixed list of action ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Services;
using Cyverex.Api.Core.Converters;
using Cyverex.Api.Graph.Contracts.Exceptions;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Converter = Cyverex.Api.Core.Converters.AdminToODataConvertUtils;

namespace Cyverex.Api.Core.Services
{
    internal sealed class WebRuleService : IWebRuleService
    {
        private readonly IAccessCheckService accessCheckService;
        private readonly IAdminObjectsService adminObjectsService;

        public WebRuleService(IAccessCheckService accessCheckService, IAdminObjectsService adminObjectsService )
        {
            this.accessCheckService = accessCheckService;
            this.adminObjectsService = adminObjectsService;
        }

        public IEnumerable<PSQueryPolicyRule> GetWebQueries(AuthenticationInfo authInfo)
        {
            var userRules = adminObjectsService.GetRules(authInfo);
            var extNames = adminObjectsService.GetEnabledExtensionIds();

            var netRules = new List<PSQueryPolicyRule>();
            foreach (var rule in userRules.Values)
            {
                // A rule is kept only if it is a PSQueryPolicyRule, is classified as a web query,
                // and comes from an enabled extension; a disabled extension hides its queries even
                // from callers who hold them.
                if (rule is PSQueryPolicyRule queryRule && Converters.AdminToODataConvertUtils.IsWebQuery(queryRule) && extNames.Contains(queryRule.SourceExtId))
                {
                    netRules.Add(queryRule);
                }
            }

            return netRules;
        }
        public IEnumerable<PSQueryPolicyRule> GetWebActions(AuthenticationInfo authInfo)
        {
            var userRules = adminObjectsService.GetRules(authInfo );
            var extNames = adminObjectsService.GetEnabledExtensionIds();

            var netRules = new List<PSQueryPolicyRule>();
            foreach (var rule in userRules.Values)
            {
                // Uses the same three-part test as GetWebQueries, with the web-action classifier
                // in place of the web-query one.
                if (rule is PSQueryPolicyRule queryRule && Converters.AdminToODataConvertUtils.IsWebAction(queryRule) && extNames.Contains(queryRule.SourceExtId))
                {
                    netRules.Add(queryRule);
                }
            }

            return netRules;
        }
        /// <summary>
        /// Resolves an action in the setting of a query: both must exist and be of the right kind,
        /// or the result is null, and the query's id is passed to the access check together with
        /// the action. The self-service id skips the query lookup entirely.
        /// </summary>
        public PSQueryPolicyRule GetWebActionWithContext(AuthenticationInfo authInfo, WebRuleContext context)
        {
            if (context.QueryId.HasValue && context.QueryId.Value == SharedGuids.FakeSelfServiceQuery)
                return GetSelfServiceAction(authInfo, context);

            var allRules = adminObjectsService.GetAllRules();

            // Both lookups run before the null check, so a name matching several rules throws
            // MultipleObjectsFoundException even when the other lookup would fail.
            PSQueryPolicyRule queryRule = FindQuery(allRules, context.QueryId, context.QueryName);
            PSQueryPolicyRule actionRule = FindAction(allRules, context.ActionId, context.ActionName);

            if (actionRule == null || queryRule == null)
                return null;

            if (!accessCheckService.IsWebActionAllowed(authInfo, actionRule, queryRule.RuleId))
                throw new System.ServiceModel.Security.SecurityAccessDeniedException();

            return actionRule;
        }
        /// <summary>
        /// Works like the overload above but also reports the query. On the self-service path the
        /// out value is a new fake query only when an action was found. On the normal path it can
        /// hold a query even when null is returned because the action was missing.
        /// </summary>
        public PSQueryPolicyRule GetWebActionWithContext(AuthenticationInfo authInfo, WebRuleContext context, out PSQueryPolicyRule webQuery )
        {
            webQuery = null;

            if (context.QueryId.HasValue && context.QueryId.Value == SharedGuids.FakeSelfServiceQuery)
            {
                PSQueryPolicyRule fakeActionRule = GetSelfServiceAction(authInfo, context);
                if (fakeActionRule != null)
                    webQuery = SelfServiceAdminUnit.CreateFakeQuery();
                return fakeActionRule;
            }

            var allRules = adminObjectsService.GetAllRules();

            webQuery = FindQuery(allRules, context.QueryId, context.QueryName);
            PSQueryPolicyRule actionRule = FindAction( allRules, context.ActionId, context.ActionName);

            if (actionRule == null || webQuery == null)
                return null;

            if (!accessCheckService.IsWebActionAllowed(authInfo, actionRule, webQuery.RuleId) )
                throw new System.ServiceModel.Security.SecurityAccessDeniedException();

            return actionRule;
        }

        public PSQueryPolicyRule GetWebQuery(AuthenticationInfo authInfo, WebRuleContext context)
        {
            // The reserved id never reaches FindQuery; the caller only needs some self-service
            // access, not access to a particular rule.
            if (context.QueryId.HasValue && context.QueryId.Value == SharedGuids.FakeSelfServiceQuery)
            {
                if (!accessCheckService.HasAnySelfServiceAccess(authInfo))
                    throw new System.ServiceModel.Security.SecurityAccessDeniedException();
                return SelfServiceAdminUnit.CreateFakeQuery();
            }

            var allRules = adminObjectsService.GetAllRules();
            var queryRule = FindQuery(allRules, context.QueryId, context.QueryName);
            if (queryRule == null)
                return null;

            if (!accessCheckService.IsWebQueryAllowed(authInfo, queryRule))
                throw new System.ServiceModel.Security.SecurityAccessDeniedException();

            return queryRule;
        }

        public PSQueryPolicyRule GetWebAction(AuthenticationInfo authInfo, WebRuleContext context)
        {
            var allRules = adminObjectsService.GetAllRules();
            var actionRule = FindAction(allRules, context.ActionId, context.ActionName);
            if (actionRule == null)
                return null;

            // Unlike GetWebActionWithContext, no query id is passed, so this check judges the
            // action on its own.
            if (!accessCheckService.IsWebActionAllowed(authInfo, actionRule))
                throw new System.ServiceModel.Security.SecurityAccessDeniedException();

            return actionRule;
        }

        public IEnumerable<PSQueryPolicyRule> GetWebQueryActions(AuthenticationInfo authInfo, Guid webQueryId)
        {
            // For the self-service query, actions come from the fixed SSActionsRules id list,
            // looked up only among the caller's rules. Ids that are missing, not
            // PSQueryPolicyRule, or denied are dropped silently, and no web-action or extension
            // test applies.
            if (webQueryId == SharedGuids.FakeSelfServiceQuery)
            {
                var userRules = adminObjectsService.GetRules(authInfo);

                return SharedGuids.SSActionsRules.Select(g => userRules.TryGetValue(g, out var rule) ? rule as PSQueryPolicyRule : null)
                                                 .Where(r => r != null && accessCheckService.IsWebActionAllowed(authInfo, r))
                                                 .ToArray();
            }

            var allRules = adminObjectsService.GetAllRules();
            var webqueryRule = FindQuery(allRules, webQueryId, null);
            // A missing or non-query id gives null, while a real query without reusable actions
            // gives an empty array, so callers can tell the two apart.
            if (webqueryRule == null)
                return null;

            if ( webqueryRule.ReusableActions == null || !webqueryRule.ReusableActions.Any())
                return Array.Empty<PSQueryPolicyRule>();

            // The access service decides which action ids are visible; each is then resolved
            // against all rules, and ids that do not resolve to a web action are skipped.
            var visibleActions = accessCheckService.AllowedWebqueryActions(authInfo, webqueryRule);

            var netRules = new List<PSQueryPolicyRule>();
            foreach (var action in visibleActions)
            {
                var actionRule = FindAction(allRules, action, null);
                if (actionRule != null)
                {
                    netRules.Add(actionRule);
                }
            }
            return netRules;
        }

        public IEnumerable<PSQueryPolicyRule> GetAdminUnitQueries( AuthenticationInfo authInfo, Guid adminUnitId )
        {
            // The profile-and-password unit holds only the fake self-service query; callers
            // without self-service access get an empty list instead of an exception.
            if (adminUnitId == SharedGuids.PredefinedAdminUnitMyProfileAndPassword)
            {
                if (!accessCheckService.HasAnySelfServiceAccess(authInfo))
                    return Array.Empty<PSQueryPolicyRule>();
                return new [] { SelfServiceAdminUnit.CreateFakeQuery() };
            }

            var userRules = adminObjectsService.GetRules(authInfo);
            var extNames = adminObjectsService.GetEnabledExtensionIds();

            var netRules = new List<PSQueryPolicyRule>();
            foreach (var rule in userRules.Values)
            {
                if (rule is PSQueryPolicyRule queryRule && Converter.IsWebQuery(queryRule) )
                {
                    // Queries without an admin unit never match, and a match also needs an enabled
                    // source extension, as in GetWebQueries.
                    if ( queryRule.AdminUnitId.HasValue && queryRule.AdminUnitId.Value == adminUnitId && extNames.Contains(queryRule.SourceExtId))
                    {
                        netRules.Add(queryRule);
                    }
                }
            }
            return netRules;
        }

        /// <summary>
        /// A null authInfo switches to the unfiltered rule set and skips the access check. The
        /// action must be given by id, since the context's names are not consulted, and the rule is
        /// not checked to be a web action.
        /// </summary>
        private PSQueryPolicyRule GetSelfServiceAction(AuthenticationInfo authInfo, WebRuleContext context)
        {
            var userRules = authInfo == null ? adminObjectsService.GetAllRules() : adminObjectsService.GetRules(authInfo);
            PSQueryPolicyRule actionRule = null;

            if (context.ActionId.HasValue)
            {
                if (userRules.TryGetValue(context.ActionId.Value, out var rule))
                {
                    actionRule = rule as PSQueryPolicyRule;
                }
            }

            if (actionRule == null)
                return null;

            if (authInfo != null && !accessCheckService.IsWebActionAllowed(authInfo, actionRule))
                throw new System.ServiceModel.Security.SecurityAccessDeniedException();

            return actionRule;
        }

        /// <summary>
        /// Mirrors PolicyRuleService.FindRule: the id wins over the name, and names match
        /// case-insensitively across every rule and throw on more than one. The result is null
        /// unless it is a PSQueryPolicyRule classified as a web query.
        /// </summary>
        private static PSQueryPolicyRule FindQuery(IReadOnlyDictionary<Guid, PolicyRule> allRules, Guid? queryId, string name)
        {
            PolicyRule rule = null;

            if (queryId.HasValue)
            {
                if (!allRules.TryGetValue(queryId.Value, out rule) || rule == null)
                    return null;
            }
            else if (name != null)
            {
                var selection =
                    from r in allRules.Values
                    where StringComparer.OrdinalIgnoreCase.Equals(r.Name, name)
                    select r;

                if (selection.Count() > 1)
                    throw new MultipleObjectsFoundException(name);

                rule = selection.FirstOrDefault();
            }

            // A name shared by a query and an action has already thrown above, so this kind test
            // only narrows a unique match.
            if (!(rule is PSQueryPolicyRule typedRule) || !Converter.IsWebQuery(typedRule))
                return null;

            return typedRule;
        }

        private static PSQueryPolicyRule FindAction(IReadOnlyDictionary<Guid, PolicyRule> allRules, Guid? actionId, string name)
        {
            PolicyRule rule = null;

            if (actionId.HasValue)
            {
                if (!allRules.TryGetValue(actionId.Value, out rule) || rule == null)
                    return null;
            }
            else if (name != null)
            {
                var selection =
                    from r in allRules.Values
                    where StringComparer.OrdinalIgnoreCase.Equals(r.Name, name)
                    select r;

                if (selection.Count() > 1)
                    throw new MultipleObjectsFoundException(name);

                rule = selection.FirstOrDefault();
            }

            if (!(rule is PSQueryPolicyRule typedRule) || !Converter.IsWebAction(typedRule))
                return null;

            return typedRule;
        }
    }
}
