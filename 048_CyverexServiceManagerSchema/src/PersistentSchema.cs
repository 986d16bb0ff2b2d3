/*
 * Persists an OData EDM model into a storage backend by turning each kind of schema element
 * (structured types, structural and navigation properties, enum types, operations, terms and
 * annotations) into stored entities and diffing them against what is already stored. Every kind
 * goes through one shared diff routine. It keys the new elements by id, sorts them into added,
 * updated and removed lists with a comparer for that kind, and passes those lists to the storage.
 * UpdateAsync runs the kinds in a fixed order. BuildEffectiveAnnotationsAsync reads the stored
 * annotations back and merges them into one "effective" annotation per object type, target and
 * qualifier. It then fills unset term values from base types and saves the result in place of the
 * earlier effective entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Schema.Extensions;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema
{
    public class PersistentSchema : IPersistentSchema
    {
        private readonly ILog logger;
        private readonly ISchemaStorage schemaStorage;
        private readonly ISchemaIdGenerator idGenerator;
        private readonly ISchemaComparer schemaComparer;
        private readonly IAnnotationCollector annotationCollector;
        private readonly ITermStore termStore;
        private readonly ISchemaElementConverter elementConverter;

        public PersistentSchema(ISchemaElementConverter elementConverter,
                IAnnotationCollector annotationCollector,
                ISchemaStorage schemaStorage,
                ISchemaIdGenerator idGenerator,
                ISchemaComparer schemaComparer,
                ITermStore termStore,
                ILog logger)
        {
            this.logger = logger;
            this.schemaStorage = schemaStorage;
            this.idGenerator = idGenerator;
            this.schemaComparer = schemaComparer;
            this.annotationCollector = annotationCollector;
            this.elementConverter = elementConverter;
            this.termStore = termStore;
        }

        /// <summary>
        /// Element conversion (the ToArray calls in each Save*Async) runs outside the try in
        /// SaveSchemaItemsAsync. A converter exception therefore reaches this catch and skips every
        /// later step. A storage failure inside the diff is logged there, and the next kind still
        /// runs.
        /// </summary>
        public async Task UpdateAsync(ISchema runtimeSchema)
        {
            logger.Info("Saving schema");
            try
            {
                await SaveTypesAsync(runtimeSchema);
                await SavePropertiesAsync(runtimeSchema);

                await SaveNavPropertiesAsync(runtimeSchema);
                await SaveEnumTypesAsync(runtimeSchema);

                await SaveOperationsAsync(runtimeSchema);
                await SaveTermsAsync();

                await SaveAnnotationsAsync(runtimeSchema, true);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to save schema", ex);
            }
        }

        /// <summary>
        /// Upserts a single entity type by its full type name. A missing type is created. An
        /// existing one is rewritten under its stored id only when the comparer reports a
        /// difference. Its properties are not touched.
        /// </summary>
        public async Task UpdateEntityAsync(ISchema runtimeSchema, IEdmEntityType type)
        {
            var currentType = await schemaStorage.GetTypeAsync(type.FullTypeName());

            var derivedType = elementConverter.BuildStructuredType(type);
            if (currentType == null)
            {
                await schemaStorage.CreateTypeAsync(derivedType);
            }
            else if (!schemaComparer.CompareStructuredTypes(currentType, derivedType))
            {
                await schemaStorage.UpdateTypeAsync(derivedType, currentType.GetId());
            }
        }

        private async Task SaveTypesAsync(ISchema runtimeSchema)
        {
            var types = runtimeSchema.Model.SchemaElements.OfType<IEdmStructuredType>()
                .Select(a => elementConverter.BuildStructuredType(a)).ToArray();

            await SaveSchemaItemsAsync(GraphPath.Types, types,
                schemaComparer.CompareStructuredTypes);
        }

        private async Task SavePropertiesAsync(ISchema runtimeSchema)
        {
            var properties = runtimeSchema.Model.SchemaElements.OfType<IEdmStructuredType>()
                .SelectMany(a => elementConverter.BuildStructuredProps(a)).ToArray();

            await SaveSchemaItemsAsync(GraphPath.StructuralProperties, properties,
                schemaComparer.CompareProperty);
        }

        /// <summary>
        /// The optional filter narrows which stored items are read, so only those can be updated or
        /// removed. New items whose id matches an unread stored item count as added.
        /// </summary>
        private async Task SaveSchemaItemsAsync<T>(string path, IEnumerable<T> elements,
            Func<T, T, bool> comparer, string? filter = null, bool deletePrevious = true) where T : entity, new()
        {
            var storedElements = await schemaStorage.GetAllAsync<T>(path, filter);
            await this.SaveSchemaItemsAsync(path, elements, storedElements, comparer, deletePrevious);
        }

        private async Task SaveSchemaItemsAsync<T>(string path, IEnumerable<T> elements,
            IEnumerable<T> storedElements, Func<T, T, bool> comparer, bool deletePrevious) where T : entity, new()
        {
            try
            {
                Dictionary<string, T> newElements;

                try
                {
                    // Elements with a null id are dropped. A duplicate id makes ToDictionary
                    // throw; that is logged here, rethrown, and then swallowed by the outer catch,
                    // so nothing of this kind is saved.
                    newElements = elements.Where(a => a.id != null).ToDictionary(a => a.id);
                }
                catch (Exception ex)
                {
                    this.logger.Error("Inconsistent EDM schema", ex);
                    throw;
                }

                // A count mismatch means some elements were dropped for a null id. The loop logs
                // every element whose id is null or empty, key by key.
                if (newElements.Count != elements.Count())
                {
                    this.logger.Error($"Failed to save {typeof(T).Name} items:");
                    foreach (var element in elements.Where(a => string.IsNullOrEmpty(a.id)))
                    {
                        this.logger.Error(string.Join("\r\n", element.Properties.Select(a => $"{a.Key} = {a.Value}")));
                    }
                }

                this.logger.Info($"Saving {typeof(T).Name}. Count: {newElements.Count}");

                // A null or duplicate stored id also throws here and ends up in the outer catch.
                var storedElemsDict = storedElements.ToDictionary(a => a.id);
                this.logger.Info($"Read saved {typeof(T).Name} items. Count: {storedElemsDict.Count}");

                var added = new List<T>();
                var removed = new List<T>();
                var updated = new List<T>();

                // Example: stored {A, B, C} and new {A, B', D} with A unchanged give updated =
                // [B'] and added = [D]. A needs no write.
                foreach (var element in newElements)
                {
                    if (!storedElemsDict.TryGetValue(element.Key, out var storedElement))
                    {
                        added.Add(element.Value);
                    }
                    else if (!comparer(storedElement, element.Value))
                    {
                        updated.Add(element.Value);
                    }
                }

                // This scan is skipped only when nothing was added and the new count is not below
                // the stored count. With nothing added, each new id is a stored id, so equal
                // counts mean equal id sets and there is nothing to remove. In the example above,
                // D was added, so C goes to removed unless deletePrevious is false.
                if (newElements.Count < storedElemsDict.Count || added.Any())
                {
                    foreach (var element in storedElemsDict)
                    {
                        if (deletePrevious && !newElements.ContainsKey(element.Key))
                        {
                            removed.Add(element.Value);
                        }
                    }
                }

                // The dictionaries are not read after this point. Clearing them drops their
                // references before the storage calls, while the three lists still hold the
                // elements.
                storedElemsDict.Clear();
                newElements.Clear();

                await SaveAsync(added, updated, removed, path);

                // GC.GetTotalMemory(false) does not force a collection, and the integer division
                // truncates to whole megabytes.
                this.logger.Info(
                    $"Saved {typeof(T).Name}. Created: {added.Count} Updated: {updated.Count} Removed: {removed.Count} Memory: {GC.GetTotalMemory(false) / 1024 / 1024} MB");
            }
            catch (Exception ex)
            {
                this.logger.Error($"Failed to save {typeof(T).Name} entities", ex);
            }
        }

        private async Task SaveNavPropertiesAsync(ISchema runtimeSchema)
        {
            var properties = runtimeSchema.Model.SchemaElements.OfType<IEdmStructuredType>()
                .SelectMany(a => elementConverter.BuildNavigationProps(a)).ToArray();

            await SaveSchemaItemsAsync(GraphPath.NavigationProperties, properties,
                schemaComparer.CompareProperty);
        }

        private async Task SaveEnumTypesAsync(ISchema runtimeSchema)
        {
            var properties = runtimeSchema.Model.SchemaElements.OfType<IEdmEnumType>()
                .Select(a => elementConverter.BuildEnumType(a)).ToArray();

            await SaveSchemaItemsAsync(GraphPath.EnumTypes, properties,
                schemaComparer.CompareEnums);
        }

        /// <summary>
        /// Only Function and Action schema elements are kept, and then only those that are
        /// IEdmOperation instances.
        /// </summary>
        private async Task SaveOperationsAsync(ISchema runtimeSchema)
        {
            var operations = runtimeSchema.Model.SchemaElements
                .Where(se => se.SchemaElementKind is EdmSchemaElementKind.Function or EdmSchemaElementKind.Action)
                .OfType<IEdmOperation>()
                .Select(a => elementConverter.BuildOperationType(a))
                .ToArray();

            await SaveSchemaItemsAsync(GraphPath.Operations, operations,
                schemaComparer.CompareOperations);
        }

        /// <summary>
        /// Terms come from the term store, not from the runtime schema. The Select is lazy, so it
        /// is evaluated again each time the diff enumerates it.
        /// </summary>
        private async Task SaveTermsAsync()
        {
            var terms = this.termStore.GetTerms().Select(a => a.PersistentTerm);

            await SaveSchemaItemsAsync(GraphPath.Terms, terms, schemaComparer.CompareTerms);
        }

        /// <summary>
        /// The filter restricts the stored set to annotations that are neither custom nor
        /// effective. Custom and effective entries are therefore never compared or removed here.
        /// Grouping by Target gives the converter all collected annotations for one target at once.
        /// </summary>
        public async Task SaveAnnotationsAsync(ISchema runtimeSchema, bool deletePrevious)
        {
            var annotations = this.annotationCollector.GetAnnotations()
                .GroupBy(a => a.Target)
                .SelectMany(a => elementConverter.BuildAnnotations(a, runtimeSchema))
                .ToArray();

            await SaveSchemaItemsAsync(GraphPath.Annotations, annotations,
                schemaComparer.CompareAnnotations, "custom eq false and effective eq false", deletePrevious);
        }

        public async Task<IEnumerable<schemaAnnotation>> BuildEffectiveAnnotationsAsync(ISchema runtimeSchema)
        {
            // Within a group, later annotations overwrite earlier ones for the same term. The
            // merge therefore depends on the order the storage returns them in; the call passes
            // "priority".
            var annotations = await this.schemaStorage.GetAllAsync<schemaAnnotation>(GraphPath.Annotations, null,
                "priority");
            var deleteEntities = new List<schemaAnnotation>();
            var currentEffective = new List<schemaAnnotation>();

            // Copies from the first candidate base annotation each non-null value whose key is a
            // term name and is not already set on the target. Values set directly, or taken from
            // an earlier base type, win. Extra candidates are only warned about.
            void ApplyBaseAnnotations(IEnumerable<schemaAnnotation> baseAnnotations, schemaAnnotation targetAnnotation)
            {
                if (!baseAnnotations.Any())
                {
                    return;
                }

                if (baseAnnotations.Count() > 1)
                {
                    this.logger.Warn("Buggy effective annotation. Target:" + targetAnnotation.target);
                }

                var baseAnnotation = baseAnnotations.First();
                foreach (var annotationProp in baseAnnotation)
                {
                    if (annotationProp.Value == null ||
                        targetAnnotation.IsValueSet(annotationProp.Key) ||
                        !this.termStore.IsTermName(annotationProp.Key))
                    {
                        continue;
                    }

                    targetAnnotation.Set(annotationProp.Key, annotationProp.Value);
                }
            }

            // The key concatenates object type, target and qualifier, with a null object type or
            // qualifier adding nothing. For example, object type "T", target "NS.Order" and no
            // qualifier give "TNS.Order".
            foreach (var annotationGroup in annotations.GroupBy(a =>
                         (a.objectType ?? string.Empty) + a.target + a.qualifier))
            {
                // Effective annotations already stored become the baseline for the final diff.
                // Those whose id is produced again are compared and updated; the rest are removed.
                deleteEntities.AddRange(annotationGroup.Where(a => a.effective));

                var targetAnnotations = annotationGroup.Where(a => !a.effective);
                // A group that holds only effective annotations produces nothing, so its old
                // effective entry is removed by the final save.
                if (!targetAnnotations.Any())
                {
                    continue;
                }

                // Identity fields are copied from the first member of the group, which may be a
                // stored effective annotation.
                var firstAnnotation = annotationGroup.FirstOrDefault();
                var effective = new schemaAnnotation
                {
                    objectType = firstAnnotation.objectType,
                    target = firstAnnotation.target,
                    targetId = firstAnnotation.targetId,
                    targetTypeId = firstAnnotation.targetTypeId,
                    qualifier = firstAnnotation.qualifier,
                        effective = true,
                        source = "Effective",
                        priority = Contracts.Constants.SchemaPriority.Effective,
                        id = this.idGenerator.Create("cyverex.schema", annotationGroup.Key),
                        custom = false
                    };
                    // Each non-null term value is copied, with later annotations replacing earlier
                    // ones. If A sets a term to "x" and B then sets it to "y", the result is "y".
                    foreach (var targetAnnotation in targetAnnotations)
                    {
                        foreach (var annotationProp in targetAnnotation)
                        {
                            if (annotationProp.Value == null || !this.termStore.IsTermName(annotationProp.Key))
                            {
                                continue;
                            }

                            effective.Set(annotationProp.Key, annotationProp.Value);
                        }
                    }

                    currentEffective.Add(effective);
            }

            annotations.Clear();

            // An unqualified annotation whose target contains '(' and resolves to a bound
            // operation is keyed as target plus the binding element type's full name. That matches
            // the key built for operations in the Operation case below. For example,
            // "NS.Act(NS.Order)" bound to NS.Order gives "NS.Act(NS.Order)NS.Order". Every other
            // annotation is keyed by its target. Lookups ignore case.
            var effectiveLookup = currentEffective.ToLookup(
                a => a.qualifier == null && a.target.Contains('(') &&
                     runtimeSchema.GetOperation(a.target)?.BindingElementType is { } elementType
                    ? a.target + elementType.FullTypeName()
                    : a.target, StringComparer.OrdinalIgnoreCase);
            // The type name comes from the first annotation in each targetTypeId group. If no
            // structured type matches, the whole group keeps only its own merged values.
            foreach (var annotationPerTargetType in currentEffective.GroupBy(a => a.targetTypeId))
            {
                var targetTypeName = this.GetTargetTypeName(annotationPerTargetType.First(), runtimeSchema);
                var annotationTargetSchemaType = runtimeSchema.GetStructuredType(targetTypeName);
                if (annotationTargetSchemaType == null)
                {
                    this.logger.Warn("Unable to deterimine target type: " +
                                     annotationPerTargetType.First().target);
                    continue;
                }

                // Each tuple holds the base type, its full name and its property names, matched
                // without case. The Select is lazy and runs again for every annotation.
                var baseTypes = annotationTargetSchemaType.GetBaseTypes().Select(a => (a, a.FullTypeName(),
                    runtimeSchema.GetProperties(a).Select(a => a.Name).ToHashSet(StringComparer.OrdinalIgnoreCase)));

                foreach (var annotation in annotationPerTargetType)
                {
                    // Kinds without a case here, such as enum members, get no base-type values.
                    var kind = annotation.GetTargetKind();
                    switch (kind)
                    {
                        case AnnotationKind.Type:
                        {
                            foreach (var typeData in baseTypes)
                            {
                                ApplyBaseAnnotations(
                                    effectiveLookup[typeData.Item2],
                                    annotation);
                            }

                            continue;
                        }
                        case AnnotationKind.Property:
                        case AnnotationKind.NavigationProperty:
                        {
                            // The walk stops at the first base type that does not declare the
                            // property, so values are inherited only along the chain where the
                            // property exists.
                            var targetSegs = annotation.target.SplitPropertyTarget();
                            foreach (var typeData in baseTypes)
                            {
                                if (!typeData.Item3.Contains(targetSegs.propertyName))
                                {
                                    break;
                                }

                                var targetName = typeData.Item2.JoinPropertyTarget(targetSegs.propertyName);
                                ApplyBaseAnnotations(effectiveLookup[targetName], annotation);
                            }

                            continue;
                        }
                        case AnnotationKind.Operation:
                        {
                            var foundOperation = runtimeSchema.GetOperation(annotation.target);
                            if (foundOperation != null)
                            {
                                foreach (var typeData in baseTypes)
                                {
                                    // An unbound operation breaks out at once. A bound one
                                    // inherits only from base types that are, or inherit from, its
                                    // binding element type, and the walk stops at the first that
                                    // is not.
                                    if (foundOperation.BindingElementType == null ||
                                        !EdmTypeSemantics.IsOrInheritsFrom(typeData.a,
                                            foundOperation.BindingElementType))
                                    {
                                        break;
                                    }

                                    var baseAnnotations =
                                        effectiveLookup[annotation.target + typeData.Item2];
                                    ApplyBaseAnnotations(baseAnnotations, annotation);
                                }
                            }
                            continue;
                        }
                    }
                }
            }

            // The new effective set is diffed against the effective annotations read earlier, with
            // removal enabled. The list is returned even if this save failed, because
            // SaveSchemaItemsAsync logs errors without rethrowing them.
            await SaveSchemaItemsAsync(GraphPath.Annotations, currentEffective, deleteEntities,
                    schemaComparer.CompareAnnotations, true);

            return currentEffective;
        }

        /// <summary>
        /// Removals run first, then additions, then updates. Each storage call is made only when
        /// its list is not empty.
        /// </summary>
        private async Task SaveAsync(IEnumerable<GraphObject> added, IEnumerable<GraphObject> updated,
            IEnumerable<GraphObject> removed, string path)
        {
            if (removed.Any())
            {
                await this.schemaStorage.RemoveAsync(removed, path);
            }

            if (added.Any())
            {
                await this.schemaStorage.AddAsync(added, path);
            }

            if (updated.Any())
            {
                await this.schemaStorage.UpdateAsync(updated, path);
            }
        }

        /// <summary>
        /// Resolves the type an annotation belongs to. Property, navigation property and enum
        /// member targets give the type part of the target. An operation gives its qualifier when
        /// one is set, otherwise the element type of its binding type. An operation that is not
        /// found or is unbound, or any other kind, gives null.
        /// </summary>
        private string? GetTargetTypeName(schemaAnnotation annotation, ISchema runtimeSchema)
        {
            var kind = annotation.GetTargetKind();
            switch (kind)
            {
                case AnnotationKind.Type:
                {
                    return annotation.target;
                }
                case AnnotationKind.Property:
                case AnnotationKind.NavigationProperty:
                case AnnotationKind.EnumMember:
                {
                    return annotation.target.SplitPropertyTarget().typeName;
                }
                case AnnotationKind.Operation:
                {
                    if (!string.IsNullOrEmpty(annotation.qualifier))
                    {
                        return annotation.qualifier;
                    }

                    var foundOperation = runtimeSchema.GetOperation(annotation.target);
                    if (foundOperation == null)
                    {
                        return null;
                    }

                    return foundOperation.BindingType?.AsElementType().FullTypeName();
                }
            }

            return default;
        }
    }
}
