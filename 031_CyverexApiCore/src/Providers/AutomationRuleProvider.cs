/*
 * Serves automation rules to the OData layer. It reads the per-caller cached rule list and keeps
 * only the PSQueryPolicyRule entries (aliased AdminQueryPolicyRule) that AdminToODataConvertUtils
 * accepts as automation rules. The read methods share one pipeline: map rules by RuleId, build a
 * converter context from the cached extension list and the request options, convert each rule,
 * then pass it through PostProcessRule to add run history and a template name. Add, Delete and
 * RunRule go straight to the communication manager.
 */
using System;
using System.Linq;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Converters;
using Cyverex.Api.Core.Extensions;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;
using AdminQueryPolicyRule = Cyverex.PolicyManager.Common.PSQueryPolicyRule;
using ODataAutomationRule = Cyverex.Api.OData.Admin.Contracts.Model.automationRule;

namespace Cyverex.Api.Core.Providers
{
    internal sealed class AutomationRuleProvider : IAutomationRuleProvider
    {
        private readonly ICommunicationManager communicationManager;
        private readonly IAdminObjectConverter<AdminQueryPolicyRule, ODataAutomationRule> automationRuleConverter;
        private readonly ICacheService cacheService;
        /// <summary>
        /// This is used only to look up IRunHistoryProvider at call time.
        /// </summary>
        private readonly IServiceProvider serviceProvider;
        
        public AutomationRuleProvider(ICommunicationManager communicationManager, IAdminObjectConverter<AdminQueryPolicyRule, ODataAutomationRule> automationRuleConverter,
            ICacheService cacheService, IServiceProvider serviceProvider)
        {
            this.communicationManager = communicationManager;
            this.automationRuleConverter = automationRuleConverter;
            this.cacheService = cacheService;
            this.serviceProvider = serviceProvider;
        }
        
        public IQueryable<ODataAutomationRule> Get(AuthenticationInfo authInfo, IAdditionalRequestQueryOptions requestOptions)
        {
            // GetService returns null for an unregistered service, and the as cast also yields
            // null for another type. PostProcessRule handles null through ?. and then simply skips
            // run history.
            var runHistoryProvider = serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;;
            var rules = cacheService.GetAllRules(authInfo, communicationManager);
            // ToDictionary throws if two automation rules share a RuleId. The whole map is kept
            // because PostProcessRule needs it to resolve template names.
            var allRulesMap = rules.OfType<AdminQueryPolicyRule>().Where(AdminToODataConvertUtils.IsAutomationRule).ToDictionary(d => d.RuleId, d => d);
            var converterContext =  BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);
            // Select is lazy, so conversion and post-processing run only when the query is
            // enumerated, and they run again on every further enumeration.
            return allRulesMap.Values.Select(d => automationRuleConverter.ConvertToGraphObject(d,converterContext )).Select(d => PostProcessRule(authInfo, d,runHistoryProvider, allRulesMap)).AsQueryable();
        }

        public ODataAutomationRule GetById(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions)
        {
            // Guid.Parse throws on a null or malformed id instead of returning null.
            var ruleId = Guid.Parse(id);
            var rules = cacheService.GetAllRules(authInfo, communicationManager);
            var allRulesMap = rules.OfType<AdminQueryPolicyRule>().Where(AdminToODataConvertUtils.IsAutomationRule).ToDictionary(d => d.RuleId, d => d);
            
            
            if (!allRulesMap.TryGetValue(ruleId, out var visRule) || visRule == null)
            {
                // Null means not found. That includes ids that belong to a rule which is not an
                // automation rule or is not in this caller's cached list.
                return null;
            }

            IConverterContext converterContext =  BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);
            var runHistoryProvider = serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;;
            var automationRule = automationRuleConverter.ConvertToGraphObject(visRule, converterContext);

            return PostProcessRule(authInfo, automationRule, runHistoryProvider, allRulesMap);
        }

        public IQueryable<ODataAutomationRule> GetByName(AuthenticationInfo authInfo, string name, IAdditionalRequestQueryOptions requestOptions)
        {
            var runHistoryProvider = serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;;
            var rules = cacheService.GetAllRules(authInfo, communicationManager);
            var converterContext =  BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);
            // Names are matched case-insensitively, so several rules may be returned; the map
            // holds every automation rule.
            var allRulesMap = rules.OfType<AdminQueryPolicyRule>()
                .Where(AdminToODataConvertUtils.IsAutomationRule)
                .ToDictionary(d => d.RuleId, d => d);
            
            // Template names resolve against the whole automation rule set.
            return allRulesMap.Values.Where(r => StringComparer.OrdinalIgnoreCase.Equals(r.Name, name)).Select(d => automationRuleConverter.ConvertToGraphObject(d,converterContext )).Select(d => PostProcessRule(authInfo, d,runHistoryProvider, allRulesMap)).AsQueryable();
        }

        public ODataAutomationRule Add(AuthenticationInfo authInfo, ODataAutomationRule rule)
        {
            if (string.IsNullOrWhiteSpace(rule.Id))
            {
                // Only a blank id is replaced. An id supplied by the caller is kept and passed on
                // to AddRule.
                rule.Id = Guid.NewGuid().ToString();
            }

            if (string.IsNullOrWhiteSpace(rule.TemplateId))
            {
                // A missing template id becomes the string form of Guid.Empty, so TemplateId is
                // never blank when the rule is converted.
                rule.TemplateId = Guid.Empty.ToString();
            }
            
            var initiator = Utils.ConvertAuthInfoToInitiator(authInfo);
            rule.CreatedBy = initiator;
            rule.UpdatedBy = initiator;
            rule.WhenCreated = DateTimeOffset.UtcNow;
            // UtcNow is read twice, so WhenCreated and WhenUpdated can differ by a few ticks.
            rule.WhenUpdated = DateTimeOffset.UtcNow;

            var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), null);
            // Conversion runs after the id and audit fields are set, so those values end up in the
            // admin object sent to AddRule.
            var policyRule = automationRuleConverter.ConvertToAdminObject(rule);

            if (communicationManager.AddRule(authInfo, policyRule))
            {
                // The result is a new graph object built from the stored admin object, not the
                // input rule. PostProcessRule is skipped, so it has no run history or template
                // name.
                return automationRuleConverter.ConvertToGraphObject(policyRule, converterContext);
            }

            return null;
        }

        /// <summary>
        /// Changes the rule in place and returns the same instance, so it can sit inside a Select
        /// chain.
        /// </summary>
        private static ODataAutomationRule PostProcessRule(AuthenticationInfo authInfo, ODataAutomationRule rule
            ,IRunHistoryProvider runHistoryProvider, System.Collections.Generic.Dictionary<Guid,AdminQueryPolicyRule> allRules)
        {
            runHistoryProvider?.AddRuleExecutionInfo(authInfo, rule);
            AdminToODataConvertUtils.AddTemplateName(rule, allRules);
            return rule;
        }
        
        public bool Delete(AuthenticationInfo authInfo, string id)
        {
           // A malformed id throws before DeleteRule is reached.
           return  communicationManager.DeleteRule(authInfo, Guid.Parse(id));
        }

        public bool RunRule(AuthenticationInfo authInfo, string id)
        {
            var ruleId = Guid.Parse(id);
            // This reads the rule directly from the communication manager rather than the cache,
            // so the check sees current data.
            var rule = communicationManager.GetRule(authInfo, ruleId);
            // The type pattern also fails for null. A missing rule, a rule of another type, or a
            // non-automation rule therefore all return false without running anything.
            if (!(rule is AdminQueryPolicyRule psQueryPolicyRule) ||
                !AdminToODataConvertUtils.IsAutomationRule(psQueryPolicyRule))
            {
                return false;
            }

            var context = new RuleExecutionContext {Flags = ExecutionFlagsEnum.Now};
            return communicationManager.RunRule(authInfo, ruleId, context);
        }
    }
}
