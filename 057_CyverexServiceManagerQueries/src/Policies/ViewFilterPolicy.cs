/*
 * Turns on the quick filter for types whose annotations use saved-query pickers. After an
 * annotation action returns effective annotations, it finds the annotation for the request's
 * entity type. If that annotation has a saved-query picker definition or saved-query dynamic
 * filter parameters, and the quick-filter term is not already set, it sets the term to true. It
 * also empties a per-type cache whenever a saved query is created or modified.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Queries.Policies
{
    /// <summary>
    /// Policy that enables the quick filter on annotations of types with saved query pickers
    /// </summary>
    internal sealed class ViewFilterPolicy : Policy.Contracts.Policy
    {
        private readonly Microsoft.OData.Edm.IEdmEntityType queryType;
        private readonly IRequestService requestService;
        /// <summary>
        /// Keyed by string and safe for concurrent hooks. It is cleared on every saved-query create
        /// or modify, so it starts empty again after such a change.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> typesQueries = new ConcurrentDictionary<string, bool>();

        public ViewFilterPolicy(log4net.ILog logger,
            ISchema schema,
            IRequestService requestService) : base(logger, PolicyType.Action, BuiltinPolicyId.ViewFilter)
        {
            this.requestService = requestService;
            this.queryType = schema.GetEntityType("cyverex.graph.savedQuery");
        }

        public override Task PostCreateAsync(CreateRequest request)
        {
            if (request.EntityType == queryType)
            {
                typesQueries.Clear();
            }
            return Task.CompletedTask;
        }

        public override Task PostModifyAsync(ModifyRequest request)
        {
            if (request.EntityType == queryType)
            {
                typesQueries.Clear();
            }
            return Task.CompletedTask;
        }

        public override Task PostExecuteAsync(ActionRequest request)
        {
            // Both conditions must hold: the response result must be a sequence of effective
            // annotations, and the request must be an annotation request. A null response skips
            // the hook.
            if (request.GetResponse()?.Result is IEnumerable<effectiveAnnotation> annotations && request.IsAnnotationRequest())
            {
                var annotation = annotations.GetTargetAnnotation(request.EntityType.FullTypeName());
                // The check is on whether the term is set, not on its value, so an explicit false
                // is kept. An annotation with only PickerDefinitionSQ set gets EnableQuickFilter
                // true, while one with neither saved-query term is left unchanged.
                if (annotation != null && !annotation.IsValueSet(Constants.ShortTerms.EnableQuickFilter) &&
                    annotation.IsAnySet(new[] { Constants.ShortTerms.PickerDefinitionSQ, Constants.ShortTerms.DynamicFilterParametersSQ }))
                {
                    annotation.Set(Constants.ShortTerms.EnableQuickFilter, true);
                }
            }
            return Task.CompletedTask;
        }
    }
}
