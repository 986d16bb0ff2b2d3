/*
 * Caches, per entity type, query annotations built from an annotation service and returns them
 * through an async lookup by type name. A lookup resolves the name through the schema and returns
 * null when no type is found or the service is not ready. Otherwise it builds the array once per
 * type and keeps it in a concurrent dictionary. ResetAsync empties the cache so later lookups
 * rebuild.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using log4net;
using Microsoft.OData.Edm;
using System.Collections.Concurrent;

namespace Cyverex.ServiceManager.Schema
{
    public class QueryAnnotations : IQueryAnnotations, ISchemaCache
    {
        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly IAnnotationService annotationService;
        /// <summary>
        /// Keyed by the resolved type instance; a null build result is stored too, so the type is
        /// not rebuilt until reset.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmEntityType, QueryPropAnnotation[]> queryAnnotations;

        public QueryAnnotations(ILog logger, ISchema schema, IAnnotationService annotationService)
        {
            this.logger = logger;
            this.schema = schema;
            this.annotationService = annotationService;
            queryAnnotations = new ConcurrentDictionary<IEdmEntityType, QueryPropAnnotation[]>();
        }

        public bool IsReady()
        {
            return annotationService.IsReady();
        }

        public Task<IEnumerable<QueryPropAnnotation>> GetTypeAnnotationsAsync(string targetType)
        {
            var type = schema.GetEntityType(targetType);
            // A null array casts to a null sequence, so the task completes with a null result.
            return Task.FromResult(GetQueryAnnotation(type) as IEnumerable<QueryPropAnnotation>);
        }

        public Task ResetAsync()
        {
            queryAnnotations.Clear();
            return Task.CompletedTask;
        }

        private QueryPropAnnotation[]? GetQueryAnnotation(IEdmEntityType type)

        {
            // Checking readiness before GetOrAdd keeps an unready service from caching empty
            // results.
            if (type == null || !IsReady()) return null;

            // Under concurrent calls the factory may run more than once, but only one result is
            // stored.
            return queryAnnotations.GetOrAdd(type, _ =>
            {
                return BuildQueryAnnotations(type);
            });
        }

        private QueryPropAnnotation[]? BuildQueryAnnotations(IEdmEntityType type)
        {
            var annotationPool = new List<QueryPropAnnotation>();

            var annotations = annotationService.GetPropertiesAnnotations(type, new string[] { ShortTerms.PickerDefinitionSQ, ShortTerms.DisplayName });
            // Each entry with a picker definition becomes an annotation; a missing display name
            // falls back to that target's DisplayName term.
            var queryAnnotations = annotations.Select(a =>
            {
                var queryDefinition = a.Get<GraphObject>(ShortTerms.PickerDefinitionSQ);
                var querryAnnotation = queryDefinition is not null ? new QueryPropAnnotation(a.target, queryDefinition) : null;

                if (querryAnnotation is not null && string.IsNullOrEmpty(querryAnnotation.DisplayName))
                {
                    querryAnnotation.DisplayName = annotations.GetTermStringValue(a.target, ShortTerms.DisplayName);
                }

                return querryAnnotation;

            }).Where(a => a != null);
            annotationPool.AddRange(queryAnnotations);

            var dynamicAnnotation = annotationService.GetTypeAnnotation(type, new string[] { ShortTerms.DynamicFilterParametersSQ });
            if (dynamicAnnotation != null)
            {
                var dynamicItems = dynamicAnnotation.GetAsGraphCollection(ShortTerms.DynamicFilterParametersSQ);
                if (dynamicItems != null)
                {
                    // Each dynamic filter item becomes an annotation aimed at the type
                    // annotation's target.
                    annotationPool.AddRange(dynamicItems.Select(item => new QueryPropAnnotation(dynamicAnnotation.target, item)).ToArray());
                }
            }

            // An empty pool reads the same as not ready: null.
            if (!annotationPool.Any()) return null;

            return annotationPool.ToArray();
        }
    }
}
