/*
 * Exposes a read-only view of the object picker rules: form rules whose web form definition
 * carries the Picker flag. Each read fetches all rules and extensions through the cache service
 * and filters the rules with IsObjectPickerRule into a dictionary keyed by rule id. It then
 * converts the matches with the injected converter and passes each result through PostProcessRule,
 * which adds run history and a template name using that same dictionary. Adding and deleting are
 * not supported.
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
    internal sealed class ObjectPickerProvider : IObjectPickerProvider, IAdminObjectProvider<objectPicker>
    {
        private readonly ICommunicationManager communicationManager;
        private readonly IAdminObjectConverter<PSQueryPolicyRule, objectPicker> objectPickerConverter;
        private readonly ICacheService cacheService;
        private readonly IServiceProvider serviceProvider;

        public ObjectPickerProvider(
            ICommunicationManager communicationManager,
            IAdminObjectConverter<PSQueryPolicyRule, objectPicker> objectPickerConverter,
            ICacheService cacheService,
            IServiceProvider serviceProvider)
        {
            this.communicationManager = communicationManager;
            this.objectPickerConverter = objectPickerConverter;
            this.cacheService = cacheService;
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Object pickers can only be read through this provider, so creating one here always
        /// throws.
        /// </summary>
        public objectPicker Add(AuthenticationInfo authInfo, objectPicker objectPicker)
        {
            throw new NotSupportedException();
        }

        public IQueryable<objectPicker> Get(AuthenticationInfo authInfo, IAdditionalRequestQueryOptions requestOptions)
        {
            // Resolved per call and cast with as, so it is null when no IRunHistoryProvider is
            // registered, and PostProcessRule then skips the run history step.
            var runHistoryProvider = serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;
            var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);

            // ToDictionary throws ArgumentException if two picker rules share a RuleId.
            var allRules = cacheService.GetAllRules(authInfo, communicationManager)
                .OfType<PSQueryPolicyRule>()
                .Where(IsObjectPickerRule)
                .ToDictionary(d => d.RuleId, d => d);

            // Both Selects are deferred: conversion and post-processing run only when the caller
            // enumerates the result, and again on every enumeration, using the rules and context
            // captured here.
            var grs = allRules.Values.Select(d => objectPickerConverter.ConvertToGraphObject(d, converterContext))
                .Select(d => PostProcessRule(authInfo, d, runHistoryProvider, allRules));

            return grs.AsQueryable();
        }

        public objectPicker GetById(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions)
        {
            var allRules = cacheService.GetAllRules(authInfo, communicationManager)
                .OfType<PSQueryPolicyRule>()
                .Where(IsObjectPickerRule)
                .ToDictionary(d => d.RuleId, d => d);

            var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);

            // Guid.Parse throws on a null or malformed id rather than returning null.
            var requestedId = Guid.Parse(id);
            // An id that exists but belongs to a rule that is not an object picker is absent from
            // allRules, so it also yields null.
            if (!allRules.TryGetValue(requestedId, out PSQueryPolicyRule filteredRule) || filteredRule == null)
            {
                return null;
            }

            var gr = objectPickerConverter.ConvertToGraphObject(filteredRule, converterContext);

            var runHistoryProvider = serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;
            gr = PostProcessRule(authInfo, gr, runHistoryProvider, allRules);

            return gr;
        }

        public IQueryable<objectPicker> GetByName(AuthenticationInfo authInfo, string name, IAdditionalRequestQueryOptions requestOptions)
        {
            var runHistoryProvider = serviceProvider.GetService(typeof(IRunHistoryProvider)) as IRunHistoryProvider;
            var converterContext = BasicConverterContext.Get(cacheService.GetAllExtensions(authInfo, communicationManager), requestOptions);

            var allRules = cacheService.GetAllRules(authInfo, communicationManager)
                .OfType<PSQueryPolicyRule>().Where(IsObjectPickerRule)
                .ToDictionary(d => d.RuleId, d => d);

            // Names are matched ordinally ignoring case, and several rules can share a name, so
            // the result may hold zero, one or many pickers.
            var grs = allRules.Values.Where(op => StringComparer.OrdinalIgnoreCase.Equals(op.Name, name))
                .Select(d => objectPickerConverter.ConvertToGraphObject(d, converterContext))
                .Select(d => PostProcessRule(authInfo, d, runHistoryProvider, allRules));

            return grs.AsQueryable();
        }

        public bool Delete(AuthenticationInfo authInfo, string id)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The null tests come first so they guard the member accesses after them. A rule qualifies
        /// only if it is a form rule with a web form definition whose flags include Picker.
        /// </summary>
        private static bool IsObjectPickerRule(PSQueryPolicyRule rule)
        {
            return rule != null
                   && rule.Type == RuleTypeHandleEnum.Form
                   && rule.WebFormDefinition != null
                   && rule.WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.Picker);
        }
        
        /// <summary>
        /// Mutates and returns the same instance. allRules holds only the filtered picker set, so
        /// only those rules are available to AddTemplateName.
        /// </summary>
        private static objectPicker PostProcessRule(AuthenticationInfo authInfo, objectPicker objectPicker,
            IRunHistoryProvider runHistoryProvider, Dictionary<Guid, PSQueryPolicyRule> allRules)
        {
            runHistoryProvider?.AddRuleExecutionInfo(authInfo, objectPicker);
            AdminToODataConvertUtils.AddTemplateName(objectPicker, allRules);

            return objectPicker;
        }
    }
}
