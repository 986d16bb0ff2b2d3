/*
 * Exposes runbooks as OData graph objects and expands each runbook's follow-up rules. Reads first
 * merge all cached rules and groups into one dictionary keyed by rule id. They then pick the
 * PSQueryPolicyRule entries that pass IsRunbook, convert them and attach run history when an
 * IRunHistoryProvider is registered. Each runbook's RelatedRulesToRun is resolved against that
 * same dictionary, and each match is converted with the converter for its category. Add, Delete
 * and RunRule go straight to the communication manager.
 */
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;
using System;
using System.Linq;
using System.Collections.Generic;
using Cyverex.Api.Core.Extensions;
using Cyverex.Api.Core.Converters;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.Api.Core.Providers
{
    /// <summary>
    /// Runbook provider
    /// </summary>
    internal sealed class RunbookProvider : IRunbookProvider
    {
        private readonly ICommunicationManager communicationManager;
        private readonly IAdminObjectConverter<PSQueryPolicyRule, runbook> runbookConverter;
        private readonly IServiceProvider serviceProvider;
        /// <summary>
        /// ConvertPostRules uses these four converters, together with runbookConverter for nested
        /// runbooks, to turn related rules of each category into graph objects.
        /// </summary>
        private readonly IAdminObjectConverter<PSQueryPolicyRule, automationRule> automationRuleConverter;
        private readonly IAdminObjectConverter<PSQueryPolicyRule, postRule> postRuleConverter;
        private readonly IAdminObjectConverter<PSGroupPolicyRule, dynamicGroup> dynamicGroupConverter;
        private readonly IAdminObjectConverter<PSGroupPolicyRule, restrictedGroup> restrictedGroupConverter;
        private readonly ICacheService cacheService;

        /// <summary>
        /// Initializes a new instance of the <see cref="RunbookProvider"/> class.
        /// </summary>
        public RunbookProvider(ICommunicationManager communicationManager, IAdminObjectConverter<PSQueryPolicyRule, runbook> runbookConverter, IServiceProvider serviceProvider, IAdminObjectConverter<PSQueryPolicyRule, automationRule> automationRuleConverter, IAdminObjectConverter<PSQueryPolicyRule, postRule> postRuleConverter, IAdminObjectConverter<PSGroupPolicyRule, dynamicGroup> dynamicGroupConverter, IAdminObjectConverter<PSGroupPolicyRule, restrictedGroup> restrictedGroupConverter, ICacheService cacheService)
        {
            this.communicationManager = communicationManager;
            this.runbookConverter = runbookConverter;
            this.serviceProvider = serviceProvider;
            this.automationRuleConverter = automationRuleConverter;
            this.postRuleConverter = postRuleConverter;
            this.dynamicGroupConverter = dynamicGroupConverter;
            this.restrictedGroupConverter = restrictedGroupConverter;
            this.cacheService = cacheService;
        }

        #region IRunbookProvider implementation

        /// <see cref="IRunbookProvider"/>
        public IQueryable<runbook> Get(AuthenticationInfo authInfo, IAdditionalRequestQueryOptions requestOptions)
        {
            // The service is resolved on each call and may be null; PostProcessRule handles that
            // case by skipping the run history.
            var runHistoryProvider = serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;

            var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);

            // The dictionary is built once per request and shared by every runbook's
            // post-processing, so related-rule lookups do not reload the cache.
            var allRules = GetAllRules(authInfo, communicationManager);

            // The chain is deferred, so conversion and post-processing run when the queryable is
            // enumerated and are repeated on every enumeration.
            return allRules.Values
                .OfType<PSQueryPolicyRule>()
                .Where(AdminToODataConvertUtils.IsRunbook)
                .Select(d => runbookConverter.ConvertToGraphObject(d, converterContext))
                .Select(d => PostProcessRule(authInfo, d, runHistoryProvider, allRules, requestOptions)).AsQueryable();
        }

        /// <see cref="IRunbookProvider"/>
        public runbook GetById(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions)
        {
            var allRules = GetAllRules(authInfo, communicationManager);
            // The cached dictionary is built before parsing, and a malformed id then throws from
            // Guid.Parse.
            var parsedId = Guid.Parse(id);

            // Any of three misses gives null: an unknown id, an entry that is not a
            // PSQueryPolicyRule (such as a group merged into the dictionary), or a query rule that
            // fails IsRunbook.
            if (!allRules.TryGetValue(parsedId, out RetentionPolicyRule rule) || !(rule is PSQueryPolicyRule) || !AdminToODataConvertUtils.IsRunbook(rule))
            {
                return null;
            }

            // The converter context is only built once the id is known to name a runbook.
            var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);

            var runbook = runbookConverter.ConvertToGraphObject(rule as PSQueryPolicyRule, converterContext);

            var runHistoryProvider = serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;

            runbook = PostProcessRule(authInfo, runbook, runHistoryProvider, allRules, requestOptions);

            return runbook;
        }

        /// <see cref="IRunbookProvider"/>
        public IQueryable<runbook> GetByName(AuthenticationInfo authInfo, string name, IAdditionalRequestQueryOptions requestOptions)
        {
            var runHistoryProvider = serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;

            var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);

            var allRules = GetAllRules(authInfo, communicationManager);

            return allRules.Values
                .OfType<PSQueryPolicyRule>()
                .Where(AdminToODataConvertUtils.IsRunbook)
                .Where(rb => StringComparer.OrdinalIgnoreCase.Equals(rb.Name, name))
                .Select(d => runbookConverter.ConvertToGraphObject(d, converterContext))
                .Select(d => PostProcessRule(authInfo, d, runHistoryProvider, allRules, requestOptions)).AsQueryable();
        }

        /// <see cref="IRunbookProvider"/>
        public runbook Add(AuthenticationInfo authInfo, runbook rule)
        {
            // Only a blank or whitespace id is replaced, so a caller-supplied id is kept.
            if (string.IsNullOrWhiteSpace(rule.Id))
            {
                rule.Id = Guid.NewGuid().ToString();
            }

            if (string.IsNullOrWhiteSpace(rule.TemplateId))
            {
                // A blank template id is filled with the string form of Guid.Empty.
                rule.TemplateId = Guid.Empty.ToString();
            }

            var initiator = Utils.ConvertAuthInfoToInitiator(authInfo);

            // Both audit users are the same initiator, and both timestamps overwrite any values
            // the caller sent.
            rule.CreatedBy = initiator;
            rule.UpdatedBy = initiator;
            rule.WhenCreated = DateTimeOffset.UtcNow;
            rule.WhenUpdated = DateTimeOffset.UtcNow;

            var adminRule = runbookConverter.ConvertToAdminObject(rule);

            // AddRule's boolean decides whether a graph object or null is returned.
            var response = communicationManager.AddRule(authInfo, adminRule);

            if (response)
            {
                // The object is rebuilt from the admin rule with a null context and without
                // PostProcessRule, so run history and PostRules are not filled in.
                return runbookConverter.ConvertToGraphObject(adminRule, null);
            }

            return null;
        }

        /// <see cref="IRunbookProvider"/>
        public bool Delete(AuthenticationInfo authInfo, string id)
        {
            var parsedId = Guid.Parse(id);

            // A malformed id throws before DeleteRule is reached; otherwise the manager's result
            // is passed through.
            return communicationManager.DeleteRule(authInfo, parsedId);
        }

        /// <see cref="IRunbookProvider"/>
        public bool RunRule(AuthenticationInfo authInfo, string id)
        {
            var parsedId = Guid.Parse(id);
            var rule = communicationManager.GetRule(authInfo, parsedId) as PSQueryPolicyRule;

            // Ids that are missing, are not query rules, or are not runbooks return false without
            // running anything.
            if (rule == null || !AdminToODataConvertUtils.IsRunbook(rule))
            {
                return false;
            }

            // Runbooks run with the simulation execution flag, whereas restricted groups run with
            // the forced flag.
            return communicationManager.RunRule(authInfo, parsedId, new RuleExecutionContext() { Flags = ExecutionFlagsEnum.SimulationExecutionFlag });
        }
        #endregion

        #region private methods

        /// <summary>
        /// The parameter shadows the field of the same name; every caller here passes the field.
        /// </summary>
        private Dictionary<Guid, RetentionPolicyRule> GetAllRules(AuthenticationInfo authInfo, ICommunicationManager communicationManager)
        {
            var allRules = cacheService.GetAllRules(authInfo, communicationManager);
            var allGroups = cacheService.GetAllGroups(authInfo, communicationManager);

            // ToDictionary throws if two rules share a RuleId. Groups are then written through the
            // indexer, so a group whose RuleId equals a rule's replaces it; for example, rule X
            // followed by group X leaves only group X.
            var allRulesCollection = allRules.OfType<RetentionPolicyRule>().ToDictionary(d => d.RuleId, d => d);
            foreach (var group in allGroups.OfType<PSGroupPolicyRule>())
            {
                allRulesCollection[group.RuleId] = group;
            }

            return allRulesCollection;
        }

        private runbook PostProcessRule(AuthenticationInfo authInfo, runbook runbook, IRunHistoryProvider runHistoryProvider, Dictionary<Guid, RetentionPolicyRule> allRules, IAdditionalRequestQueryOptions requestOptions)
        {
            if (runHistoryProvider != null)
            {
                runHistoryProvider.AddRuleExecutionInfo(authInfo, runbook);
            }

            // PostRules is always replaced, and it becomes an empty queryable when no related rule
            // resolves.
            runbook.PostRules = ConvertPostRules(authInfo, runbook, allRules, requestOptions).AsQueryable();
            return runbook;
        }

        private ICollection<baseRuleType> ConvertPostRules(AuthenticationInfo authInfo, runbook runbook, Dictionary<Guid, RetentionPolicyRule> allRules, IAdditionalRequestQueryOptions requestOptions)
        {
            var relatedRulesToRun = new List<baseRuleType>();
            // A fresh context, and with it a GetAllExtensions call, is made for every runbook
            // processed.
            var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);

            // ExtractPostRules resolves RelatedRulesToRun against the merged dictionary; a null
            // result leaves the list empty.
            var relatedRulesFriendlyNames = AdminToODataConvertUtils.ExtractPostRules(runbook.RelatedRulesToRun, allRules);
            if (relatedRulesFriendlyNames != null)
            {
                foreach (var relatedRule in relatedRulesFriendlyNames)
                {
                    // Categories are tried in this order and the first match wins; a related rule
                    // that matches none is dropped from the result.
                    if (AdminToODataConvertUtils.IsAutomationRule(relatedRule))
                    {
                        relatedRulesToRun.Add(automationRuleConverter.ConvertToGraphObject(relatedRule as PSQueryPolicyRule, converterContext));
                    }
                    else if (AdminToODataConvertUtils.IsPostRule(relatedRule))
                    {
                        relatedRulesToRun.Add(postRuleConverter.ConvertToGraphObject(relatedRule as PSQueryPolicyRule, converterContext));
                    }
                    else if (AdminToODataConvertUtils.IsDynamicGroup(relatedRule))
                    {
                        relatedRulesToRun.Add(dynamicGroupConverter.ConvertToGraphObject(relatedRule as PSGroupPolicyRule, converterContext));
                    }
                    else if (AdminToODataConvertUtils.IsRestrictedGroup(relatedRule))
                    {
                        relatedRulesToRun.Add(restrictedGroupConverter.ConvertToGraphObject(relatedRule as PSGroupPolicyRule, converterContext));
                    }
                    else if (AdminToODataConvertUtils.IsRunbook(relatedRule))
                    {
                        // Nested runbooks are converted without PostProcessRule, so this method
                        // adds no history or PostRules to them and the expansion stops here.
                        relatedRulesToRun.Add(runbookConverter.ConvertToGraphObject(relatedRule as PSQueryPolicyRule, converterContext));
                    }
                }
            }

            return relatedRulesToRun;
        }
        #endregion
    }
}
