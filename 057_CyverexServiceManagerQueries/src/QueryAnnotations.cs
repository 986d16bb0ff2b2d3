/*
 * Resolves an entity type by name through the schema and returns its query annotations from the
 * annotation service. One entry comes from each property whose picker-definition annotation holds
 * a graph object, and one from each item in the type's dynamic-filter-parameters collection.
 * Results are built once per entity type and kept in a concurrent dictionary, so later calls reuse
 * the stored array. The async method completes synchronously.
 */
namespace Cyverex.ServiceManager.Queries
{
    using Cyverex.ServiceManager.Queries.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
    using log4net;
    using Microsoft.OData.Edm;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using static Schema.Contracts.Constants.ShortTerms;

    public class QueryAnnotations : IQueryAnnotations
    {
        public QueryAnnotations(ILog logger, ISchema schema, IAnnotationService annotationService)
        {
            this.logger = logger;
            this.schema = schema;
            this.annotationService = annotationService;
            this.queryAnnotations = new ConcurrentDictionary<IEdmEntityType, QueryPropAnnotation[]>();
        }

        public Task<IEnumerable<QueryPropAnnotation>> GetTypeAnnotationsAsync(string targetType)
        {
            var type = schema.GetEntityType(targetType);

            // When the schema yields a null type, the task result is null rather than an empty
            // sequence.
            return Task.FromResult<IEnumerable<QueryPropAnnotation>>(GetQueryAnnotation(type));
        }

        private QueryPropAnnotation[] GetQueryAnnotation(IEdmEntityType type)
        {
            if (type == null)
            {
                return null;
            }

            // Under concurrent first calls for the same type, GetOrAdd may run the builder more
            // than once, but only one array is stored and returned.
            return queryAnnotations.GetOrAdd(type, (_) =>
            {
                return BuildQueryAnnotations(type);
            });
        }

        private QueryPropAnnotation[] BuildQueryAnnotations(IEdmEntityType type)
        {
            var result = new List<QueryPropAnnotation>();

            var pickerAnnotations = annotationService.GetPropertiesAnnotations(type, PickerDefinitionSQ);
            foreach (var pickerAnnotation in pickerAnnotations)
            {
                var pickerMeta = pickerAnnotation.Get<GraphObject>(PickerDefinitionSQ);
                // A property annotation that has no graph object under the picker key adds no
                // entry.
                if (pickerMeta == null) continue;

                result.Add(new QueryPropAnnotation(pickerAnnotation.target, pickerMeta));
            }

            var dynamicAnnotation = annotationService.GetTypeAnnotation(type, DynamicFilterParametersSQ);
            if (dynamicAnnotation != null)
            {
                var paramCollection = dynamicAnnotation.GetAsGraphCollection(DynamicFilterParametersSQ);
                if (paramCollection != null)
                {
                    // Every dynamic parameter item is paired with the same type-level annotation
                    // target.
                    result.AddRange(paramCollection.Select(item => new QueryPropAnnotation(dynamicAnnotation.target, item)).ToArray());
                }
            }

            // A type with neither picker nor dynamic annotations gets null, which is cached, so it
            // is not rebuilt on later calls.
            return (result.Any()) ? result.ToArray() : null;
        }

        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly IAnnotationService annotationService;
        private readonly ConcurrentDictionary<IEdmEntityType, QueryPropAnnotation[]> queryAnnotations;
    }
}
