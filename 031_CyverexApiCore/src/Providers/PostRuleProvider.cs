/*
 * Serves post rules to the admin API and lets callers create and delete them. The three read
 * methods share one pattern: they load all rules and extensions through the cache service and keep
 * the rules accepted by AdminToODataConvertUtils.IsPostRule in a dictionary keyed by rule id. They
 * then convert those rules with the injected converter and pass each through PostProcessRule for
 * run history and template name. Add stamps audit fields on the incoming object, converts it to
 * the admin form and hands it to the communication manager, and Delete forwards the parsed id to
 * the same manager.
 */
using System;
using System.Collections.Generic;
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

namespace Cyverex.Api.Core.Providers
{
    internal sealed class PostRuleProvider : IPostRuleProvider, IAdminObjectProvider<postRule>
    {
        private readonly ICommunicationManager communicationManager;
        private readonly IAdminObjectConverter<PSQueryPolicyRule, postRule> postRuleConverter;
        private readonly ICacheService cacheService;
        private readonly IServiceProvider serviceProvider;

        public PostRuleProvider(
            ICommunicationManager communicationManager,
            IAdminObjectConverter<PSQueryPolicyRule, postRule> postRuleConverter,
            ICacheService cacheService,
            IServiceProvider serviceProvider)
        {
            this.communicationManager = communicationManager;
            this.postRuleConverter = postRuleConverter;
            this.cacheService = cacheService;
            this.serviceProvider = serviceProvider;
        }

        public IQueryable<postRule> Get(AuthenticationInfo authInfo, IAdditionalRequestQueryOptions requestOptions)
        {
            // This is null when no IRunHistoryProvider is registered, because of the as cast, and
            // PostProcessRule tolerates that.
            var runHistoryProvider = serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;
            var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);
            //get all postrules
            var allRules = cacheService.GetAllRules(authInfo, communicationManager)
                .OfType<PSQueryPolicyRule>()
                .Where(AdminToODataConvertUtils.IsPostRule)
                .ToDictionary(d => d.RuleId, d => d);

            // The query is deferred, so each enumeration of the returned queryable reruns
            // conversion and post-processing over the captured dictionary.
            var grs = allRules
                .Values
                .Select(d => postRuleConverter.ConvertToGraphObject(d, converterContext))
                .Select(d => PostProcessRule(authInfo, d, runHistoryProvider, allRules));

            return grs.AsQueryable();
        }

        public postRule GetById(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions)
        {
            var allRules = cacheService.GetAllRules(authInfo, communicationManager)
                .OfType<PSQueryPolicyRule>()
                .Where(AdminToODataConvertUtils.IsPostRule)
                .ToDictionary(d => d.RuleId, d => d);

            var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);

            // Throws on a malformed id. The id of a rule that is not a post rule returns null,
            // just like a missing one.
            var requestedId = Guid.Parse(id);
            if (!allRules.TryGetValue(requestedId, out PSQueryPolicyRule filteredRule) || filteredRule == null)
            {
                return null;
            }

            var gr = postRuleConverter.ConvertToGraphObject(filteredRule, converterContext);

            var runHistoryProvider = serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;
            gr = PostProcessRule(authInfo, gr, runHistoryProvider, allRules);

            return gr;
        }

        public IQueryable<postRule> GetByName(AuthenticationInfo authInfo, string name, IAdditionalRequestQueryOptions requestOptions)
        {
            var runHistoryProvider = serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;
            var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);

            var allRules = cacheService.GetAllRules(authInfo, communicationManager)
                .OfType<PSQueryPolicyRule>().Where(AdminToODataConvertUtils.IsPostRule)
                .ToDictionary(d => d.RuleId, d => d);

            // The name match is ordinal and case-insensitive, and zero, one or many rules can be
            // returned.
            var grs = allRules.Values.Where(op => StringComparer.OrdinalIgnoreCase.Equals(op.Name, name))
                .Select(d => postRuleConverter.ConvertToGraphObject(d, converterContext))
                .Select(d => PostProcessRule(authInfo, d, runHistoryProvider, allRules));

            return grs.AsQueryable();
        }

        public postRule Add(AuthenticationInfo authInfo, postRule rule)
        {
            // This mutates the caller's object, and a null rule fails here with
            // NullReferenceException. For example, an Id of "  " is whitespace, so it is replaced
            // by a fresh GUID string.
            if (string.IsNullOrWhiteSpace(rule.Id))
            {
                rule.Id = Guid.NewGuid().ToString();
            }

            if (string.IsNullOrWhiteSpace(rule.TemplateId))
            {
                rule.TemplateId = Guid.Empty.ToString();
            }

            // Creator and updater are the same initiator on creation. The two UtcNow reads are
            // separate calls, so WhenCreated and WhenUpdated can differ by a few ticks.
            var initiator = Utils.ConvertAuthInfoToInitiator(authInfo);
            rule.CreatedBy = initiator;
            rule.UpdatedBy = initiator;
            rule.WhenCreated = DateTimeOffset.UtcNow;
            rule.WhenUpdated = DateTimeOffset.UtcNow;

            // On success the result is rebuilt from admRule with a null converter context and is
            // not passed through PostProcessRule, so it carries no run history or template name. A
            // false from AddRule yields null.
            var admRule = postRuleConverter.ConvertToAdminObject(rule);
            return communicationManager.AddRule(authInfo, admRule)
                ? postRuleConverter.ConvertToGraphObject(admRule, null)
                : null;
        }

        public bool Delete(AuthenticationInfo authInfo, string id)
        {
            // Guid.Parse throws on a malformed id. The id is not checked against the post rule
            // set, and the return value is whatever DeleteRule reports.
            return communicationManager.DeleteRule(authInfo, Guid.Parse(id));
        }

        /// <summary>
        /// Applies the same in-place enrichment as the reads: run history only if a provider was
        /// resolved, then the template name from the filtered post rule dictionary.
        /// </summary>
        private static postRule PostProcessRule(AuthenticationInfo authInfo, postRule postRule,
            IRunHistoryProvider runHistoryProvider, Dictionary<Guid, PSQueryPolicyRule> allRules)
        {
            runHistoryProvider?.AddRuleExecutionInfo(authInfo, postRule);
            AdminToODataConvertUtils.AddTemplateName(postRule, allRules);

            return postRule;
        }
    }
}
