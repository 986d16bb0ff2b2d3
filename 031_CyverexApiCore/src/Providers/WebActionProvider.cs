/*
 * Serves read-only lookups of web actions for the API layer. Each method reads every cached policy
 * rule for the caller and keeps the PSQueryPolicyRule entries. It converts them to webAction graph
 * objects, using a converter context built from the cached extensions and the request options, and
 * then passes each one through PostProcessRule. Results come back by id, by name, all at once, or
 * as the reusable actions referenced by a web query. The run history provider is resolved from the
 * service provider on each call and may be absent, in which case no execution info is added.
 */
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Converters;
using Cyverex.Api.Core.Extensions;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using System;
using System.Linq;

namespace Cyverex.Api.Core.Providers
{
    internal sealed class WebActionProvider : IWebActionProvider
    {
        private readonly ICommunicationManager communicationManager;
        private readonly IAdminObjectConverter<PSQueryPolicyRule, webAction> webActionConverter;
        private readonly ICacheService cacheService;
        /// <summary>
        /// Used only to resolve IRunHistoryProvider at call time, not held as a constructor
        /// dependency.
        /// </summary>
        private readonly IServiceProvider serviceProvider;

        public WebActionProvider(ICommunicationManager communicationManager,
                                 IAdminObjectConverter<PSQueryPolicyRule, webAction> webActionConverter,
                                 ICacheService cacheService,
                                 IServiceProvider serviceProvider)
        {
            this.communicationManager = communicationManager;
            this.webActionConverter = webActionConverter;
            this.cacheService = cacheService;
            this.serviceProvider = serviceProvider;
        }

        public webAction Add(AuthenticationInfo authInfo, webAction webQuery)
        {
            throw new NotImplementedException();
        }

        public IQueryable<webAction> Get(AuthenticationInfo authInfo, IAdditionalRequestQueryOptions requestOptions)
        {
            // The as cast gives null when no IRunHistoryProvider is registered, and
            // PostProcessRule checks for that case.
            IRunHistoryProvider runHistoryProvider = this.serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;

            IConverterContext converterContext = BasicConverterContext.Get(this.cacheService.GetAllExtensions(authInfo, this.communicationManager),
                                                                           requestOptions);

            // Keyed by RuleId, so ToDictionary throws ArgumentException if two cached web actions
            // share a RuleId. The same dictionary is handed to PostProcessRule for the template
            // name lookup.
            var allRules = this.cacheService.GetAllRules(authInfo, this.communicationManager).OfType<PSQueryPolicyRule>().Where(AdminToODataConvertUtils.IsWebAction).ToDictionary(d => d.RuleId,
                                                                                                                                                                                           d => d);

            // LINQ execution is deferred here, so conversion and post-processing run only when the
            // caller enumerates the result, and they run again on every enumeration.
            return allRules.Values.Select(d => this.webActionConverter.ConvertToGraphObject(d, converterContext)).Select(d => PostProcessRule(authInfo, d, runHistoryProvider, allRules)).AsQueryable();
        }

        public webAction GetById(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions)
        {
            var allRules = this.cacheService.GetAllRules(authInfo, this.communicationManager).OfType<PSQueryPolicyRule>().Where(AdminToODataConvertUtils.IsWebAction).ToDictionary(d => d.RuleId,
                                                                                                                                                                                           d => d);
            IConverterContext converterContext = BasicConverterContext.Get(this.cacheService.GetAllExtensions(authInfo, this.communicationManager),
                                                                          requestOptions);
            // Guid.Parse throws FormatException for an id that is not a GUID, and the dictionary
            // and context above are already built by then.
            var ruleId = Guid.Parse(id);

            PSQueryPolicyRule psQueryPolicyRule;
            // An unknown id, or one that belongs to a rule that is not a web action, yields null
            // rather than an exception.
            if (allRules.TryGetValue(ruleId, out psQueryPolicyRule) == false || psQueryPolicyRule == null)
            {
                return null;
            }

            var webActionCloned = this.webActionConverter.ConvertToGraphObject(psQueryPolicyRule, converterContext);

            IRunHistoryProvider runHistoryProvider = this.serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;
            webActionCloned = PostProcessRule(authInfo, webActionCloned, runHistoryProvider, allRules);
            return webActionCloned;
        }

        public IQueryable<webAction> GetByName(AuthenticationInfo authInfo, string name, IAdditionalRequestQueryOptions requestOptions)
        {
            IRunHistoryProvider runHistoryProvider = this.serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;
            IConverterContext converterContext = BasicConverterContext.Get(this.cacheService.GetAllExtensions(authInfo, this.communicationManager),
                                                                           requestOptions);

            // Name matching ignores case with ordinal rules, and the dictionary carries all web
            // actions, so template names are looked up among every web action.
            var allRules = this.cacheService.GetAllRules(authInfo, this.communicationManager).OfType<PSQueryPolicyRule>().Where(AdminToODataConvertUtils.IsWebAction).ToDictionary(d => d.RuleId, d => d);

            // Several web actions can share a name, so this returns a sequence, which is empty
            // when nothing matches.
            return allRules.Values.Where(wa => StringComparer.OrdinalIgnoreCase.Equals(wa.Name, name)).Select(d => this.webActionConverter.ConvertToGraphObject(d, converterContext)).Select(d => PostProcessRule(authInfo, d, runHistoryProvider, allRules)).AsQueryable();
        }

        public bool Delete(AuthenticationInfo authInfo, string id)
        {
            throw new NotImplementedException();
        }

        public IQueryable<webAction> GetByWebQueryId(AuthenticationInfo authInfo, string wqId, IAdditionalRequestQueryOptions requestOptions)
        {
            // Unlike the other lookups, this dictionary is not filtered to web actions, because
            // the id being looked up belongs to a web query.
            var allRules = this.cacheService.GetAllRules(authInfo, this.communicationManager).OfType<PSQueryPolicyRule>().ToDictionary(d => d.RuleId, d => d);

            var queryId = Guid.Parse(wqId);
            PSQueryPolicyRule psQueryPolicyRule;
            // Returns null, not an empty sequence, when the id is unknown, when it names a rule
            // that is not a web query, or when the query has no ReusableActions list.
            if (allRules.TryGetValue(queryId, out psQueryPolicyRule) == false || psQueryPolicyRule == null || AdminToODataConvertUtils.IsWebQuery(psQueryPolicyRule) == false || psQueryPolicyRule.ReusableActions == null)
            {
                return null;
            }

            IRunHistoryProvider runHistoryProvider = this.serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;

            IConverterContext converterContext = BasicConverterContext.Get(this.cacheService.GetAllExtensions(authInfo, this.communicationManager),
                                                                           requestOptions);

            // Narrowed to web actions, so referenced ids that point at other kinds of rule find no
            // entry and are dropped below.
            var allWebActions = allRules.Values.Where(AdminToODataConvertUtils.IsWebAction).ToDictionary(d => d.RuleId, d => d);
            // Delimiter entries are skipped, and the remaining ids keep their order from
            // ReusableActions. Ids with no matching web action become null and are filtered out.
            // For example, ids [A, DelimiterId, B] where only A is a web action yield one
            // webAction.
            return psQueryPolicyRule.ReusableActions.Where(d => d != SharedGuids.DelimiterId).Select(d =>
            {
                PSQueryPolicyRule wa = null;
                allWebActions.TryGetValue(d, out wa);
                return wa;
            }).Where(d => d != null).Select(d => this.webActionConverter.ConvertToGraphObject(d, converterContext)).Select(d => PostProcessRule(authInfo, d, runHistoryProvider, allWebActions)).AsQueryable();
        }

        /// <summary>
        /// Enriches a converted webAction and returns the same instance it was given. It adds run
        /// history info first, when a provider exists, and then the template name resolved from the
        /// supplied rule dictionary.
        /// </summary>
        private static webAction PostProcessRule(AuthenticationInfo authInfo, webAction webAction, IRunHistoryProvider runHistoryProvider, System.Collections.Generic.Dictionary<Guid, PSQueryPolicyRule> allRules)
        {
            if (runHistoryProvider != null)
            {
                runHistoryProvider.AddRuleExecutionInfo(authInfo, webAction);
            }

            AdminToODataConvertUtils.AddTemplateName(webAction, allRules);
            return webAction;
        }
    }
}
