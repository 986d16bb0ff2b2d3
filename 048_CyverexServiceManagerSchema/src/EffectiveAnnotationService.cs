/*
 * Builds in-memory caches of annotation values from the persistent schema, keyed by type,
 * property, navigation-property and operation targets, and answers queries by merging those cached
 * values along a type's base hierarchy. ResetAsync must run before any query returns data, because
 * it is the only path that fills the caches; until then IsReady reports false and every read
 * merges nothing. Read methods create fresh annotation objects, merge cached values into them in
 * hierarchy order, tag them with an object type and target, and then pass them through
 * FilterTerms. FilterTerms keeps only term values accepted by the caller's filter, plus
 * objectType. A rebuild fills new dictionaries and swaps them into the fields at the end, so reads
 * during a rebuild use the previous caches.
 */
using System.Collections.Concurrent;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Schema;

/// <summary>
/// EffectiveAnnotationService implementation
/// </summary>
/// <seealso cref="IEffectiveAnnotationService" />
/// <seealso cref="IAnnotationService" />
public class EffectiveAnnotationService(ILog logger, ISchema schema, ITermStore termStore, IPersistentSchema persistentSchema)
    : IEffectiveAnnotationService
{
    private readonly ILog logger = logger;
    private readonly ISchema schema = schema;
    private readonly ITermStore termStore = termStore;
    private readonly IPersistentSchema persistentSchema = persistentSchema;
    
    /// <summary>
    /// Keyed by target name; the cache fields are reassigned, not edited, when
    /// CacheAnnotationsAsync finishes, which is why they are not readonly.
    /// </summary>
    private ConcurrentDictionary<string, effectiveAnnotation> typeCache = new();
    private ConcurrentDictionary<string, effectiveAnnotation> propertyCache = new();
    private ConcurrentDictionary<string, effectiveAnnotation> navPropertyCache = new();
    private ConcurrentDictionary<string, effectiveAnnotation> operationCache = new();
    /// <summary>
    /// Open-property entries grouped by the text before the first '/' of their target; the same
    /// objects also sit in propertyCache.
    /// </summary>
    private ConcurrentDictionary<string, ConcurrentBag<effectiveAnnotation>> openPropertyAnnotations = new();

    /// <summary>
    /// Gets the annotations asynchronous.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="terms">The terms.</param>
    /// <returns></returns>
    public Task<IEnumerable<effectiveAnnotation>> GetAnnotationsAsync(IRequestPath path, params string[] terms)
    {
        List<effectiveAnnotation> result;
        // A single-target, non-cast path to an abstract type reads the whole derived-type
        // hierarchy, so values of every concrete subtype are returned. Any other path reads only
        // the type itself and the complex types it references.
        if (!path.IsMultiTarget && path.EntityType.IsAbstract && !path.IsCasted)
            result = FilterTerms(ReadHierarchyAnnotations(path.EntityType), terms);
        else
            result = GetFilteredType(path.EntityType, terms);

        // The cast is stripped first, so a cast after a navigation segment still lets that
        // segment's own annotation be added.
        if (path.RemoveCast().LastSegment is NavigationPropertySegment { NavigationProperty: not null } segment)
        {
            var target = segment.NavigationProperty.GetAnnotationTarget();
            // The navigation property's values live under its declaring type, so the full filtered
            // list for that type is computed and the one entry for the navigation target is picked
            // from it.
            var targetAnnotation = GetFilteredType(segment.NavigationProperty.DeclaringType, terms).GetTargetAnnotation(target);
            if (targetAnnotation != null)
            {
                var activeAnnotation = result.GetTargetAnnotation(target);
                // If the entity type's list already holds an entry for the same target, the
                // navigation values are merged into it rather than added as a second entry.
                if (activeAnnotation != null)
                    activeAnnotation.Merge(targetAnnotation, true);
                else
                    result.Add(targetAnnotation);
            }
        }

        // All work is synchronous; the result is wrapped in a completed task.
        return Task.FromResult<IEnumerable<effectiveAnnotation>>(result);
    }

    /// <summary>
    /// Determines whether this instance is ready.
    /// </summary>
    /// <returns>Value that true if is ready annotation service; otherwise, false.</returns>
    public bool IsReady()
    {
        // True only after a rebuild produced at least one type annotation; a schema with property
        // or operation annotations but no type annotations still reports not ready.
        return typeCache.Any();
    }

    /// <summary>
    /// Gets the annotations.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <param name="terms">The terms.</param>
    /// <returns></returns>
    public IEnumerable<effectiveAnnotation> GetAnnotations(IEdmStructuredType type, params string[] terms)
    {
        return GetFilteredType(type, terms);
    }

    /// <summary>
    /// Gets the type annotation.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <param name="terms">The terms.</param>
    /// <returns></returns>
    public effectiveAnnotation GetTypeAnnotation(IEdmStructuredType type, params string[] terms)
    {
        // Type entries use the type's full name as target, matching the target set in
        // ReadTypeGroupAnnotations.
        return GetFilteredType(type, terms).GetTargetAnnotation(type.FullTypeName());
    }

    /// <summary>
    /// Gets the property annotation.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <param name="property">The property name.</param>
    /// <param name="terms">The terms.</param>
    /// <returns></returns>
    public effectiveAnnotation GetPropertyAnnotation(IEdmStructuredType type, string property, params string[] terms)
    {
        // An unknown property name returns null before any cache is read.
        var typeProperty = schema.GetProperty(type, property);
        if (typeProperty == null)
            return null;

        // Term filtering is applied here with the given terms. A
        // null result means there are no stored values.
        return FilterTerms(ReadPropertyAnnotations(type, typeProperty), terms);
    }

    /// <summary>
    /// Gets the property annotation.
    /// </summary>
    /// <param name="property">The property.</param>
    /// <param name="terms">The terms.</param>
    /// <returns></returns>
    public effectiveAnnotation GetPropertyAnnotation(IEdmProperty property, params string[] terms)
    {
        // The declaring type is used as the scope, so the target names the declaring type even
        // when the property is reached through a derived type.
        return FilterTerms(ReadPropertyAnnotations(property.DeclaringType, property), terms);
    }

    /// <summary>
    /// Gets all of a structural types properties annotations.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <param name="terms">The terms.</param>
    /// <returns></returns>
    public IEnumerable<effectiveAnnotation> GetPropertiesAnnotations(IEdmStructuredType type, params string[] terms)
    {
        var typeProperties = schema.GetProperties(type);
        // The whole type list, including referenced complex types, is built, and each property's
        // entry is then picked by target; properties with no values are dropped.
        var result = GetFilteredType(type, terms);
        // Example: type Ns.Person with property Name looks up target "Ns.Person/Name".
        var targetBase = type.FullTypeName();
        return typeProperties
            .Select(a => result.GetTargetAnnotation($"{targetBase}/{a.Name}"))
            .Where(a => a != null)
            .ToArray();
    }

    /// <summary>
    /// Gets the navigation annotations.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <param name="adminClient">If the client is administrative.</param>
    /// <returns></returns>
    public IEnumerable<navigationDescriptor> GetNavigationAnnotations(IEdmStructuredType type, bool adminClient)
    {
        return ReadNavigationAnnotations(type, adminClient);
    }

    /// <summary>
    /// Asynchronously gets the navigation annotations.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="adminClient">If the client is administrative.</param>
    /// <returns></returns>
    public Task<IEnumerable<navigationDescriptor>> GetNavigationAnnotationsAsync(IRequestPath path, bool adminClient) =>
        Task.FromResult(GetNavigationAnnotations(path.EntityType, adminClient));

    /// <summary>
    /// Gets all of the operation annotations for a single structural type hierarchy.
    /// </summary>
    /// <param name="type">The structural type.</param>
    /// <param name="terms">The terms.</param>
    /// <returns>The typed operation annotations.</returns>
    public IEnumerable<effectiveAnnotation> GetOperationAnnotations(IEdmStructuredType type, params string[] terms)
    {
        return FilterTerms(ReadOperationAnnotations(type), terms);
    }

    /// <summary>
    /// Gets the operation annotations.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="terms">The terms.</param>
    /// <returns></returns>
    public Task<IEnumerable<effectiveAnnotation>> GetOperationAnnotationsAsync(IRequestPath path, params string[] terms)
    {
        return Task.FromResult(GetOperationAnnotations(path.EntityType, terms));
    }
    
    /// <summary>
    /// Gets the single operation annotations for a single structural type.
    /// </summary>
    /// <param name="operationSignature">The operation signature.</param>
    /// <param name="type">The structural type.</param>
    /// <param name="terms">The terms.</param>
    public effectiveAnnotation GetOperationAnnotations(string operationSignature, IEdmStructuredType type,
        params string[] terms)
    {
        var result = ReadOperationAnnotations(type, [operationSignature]);
        // FirstOrDefault yields null when the operation has no entry; FilterTerms passes that null
        // through.
        return FilterTerms(result?.FirstOrDefault(), terms);
    }

    /// <summary>
    /// Resets the cache, resources, and annotation information.
    /// </summary>
    public Task ResetAsync() => CacheAnnotationsAsync();

    private List<effectiveAnnotation> GetFilteredType(IEdmStructuredType type, params string[] terms)
    {
        return FilterTerms(ReadTypeAnnotations(type), terms);
    }

    private List<effectiveAnnotation> FilterTerms(IEnumerable<effectiveAnnotation> annotations, params string[] terms)
    {
        // Null items in the input stay null in the output.
        return annotations
            .Select(a => FilterTerms(a, terms))
            .ToList();
    }

    private effectiveAnnotation FilterTerms(effectiveAnnotation annotation, params string[] terms)
    {
        if (annotation == null) return null;
        // Only target is copied directly; every other value must pass the key filter below.
        var result = new effectiveAnnotation
        {
            target = annotation.target
        };

        // objectType is kept regardless of the term filter so the caller can still tell what kind
        // of entry it got.
        foreach (var termKvp in annotation.Properties.Where(a => IsValidTermValue(a.Key, terms) || a.Key.Equals("objectType")))
            result.SetPropertyCopy(termKvp.Key, termKvp.Value);
        return result;
    }

    #region Read Annotations

    private IEnumerable<effectiveAnnotation> ReadOperationAnnotations(IEdmStructuredType entityType)
    {
        // Both groups returned by GetBoundOperations are flattened into one operation sequence.
        var operations = schema.GetBoundOperations(entityType, false)
            .Concat(schema.GetBoundOperations(entityType, true))
            .SelectMany(a => a);

        // Distinct collapses operations that share a target, such as overloads, so each target is
        // read once.
        var targets = operations.Select(a => a.GetAnnotationTarget()).Distinct().ToList();

        return ReadOperationAnnotations(entityType, targets);
    }

    private IEnumerable<effectiveAnnotation> ReadOperationAnnotations(IEdmStructuredType entityType,
        IEnumerable<string> targets)
    {
        if (!targets.Any())
            return Array.Empty<effectiveAnnotation>();

        var result = new List<operationEffectiveAnnotation>();
        // The leading null stands for the unqualified cache key; each following hierarchy type
        // name is a qualifier. This matches the "target_qualifier" keys built in
        // CacheAnnotationsAsync.
        var scopeTypes = new List<string> { null };
        scopeTypes.AddRange(entityType.GetBaseHierarchy().Select(a => a.FullTypeName()));
        foreach (var targetName in targets)
        {
            var opAnnotation = new operationEffectiveAnnotation();
            foreach (var scopeType in scopeTypes)
            {
                // Example: target "Ns.Run" on a type whose hierarchy yields Ns.Base then Ns.Leaf
                // reads "Ns.Run", "Ns.Run_Ns.Base" and "Ns.Run_Ns.Leaf", merged in that order.
                var cacheName = scopeType == null ? targetName : $"{targetName}_{scopeType}";
                MergeValues(operationCache, cacheName, opAnnotation);
            }

            // Entries with one value or fewer are left out, and their target is never set.
            if (opAnnotation.Count() <= 1) continue;
            opAnnotation.target = targetName;
            result.Add(opAnnotation);
        }

        return result;
    }

    private IEnumerable<navigationDescriptor> ReadNavigationAnnotations(IEdmStructuredType entityType,
        bool adminClient)
    {
        // This is a lazy query, so it is evaluated again for each navigation property below.
        var behaviorTypes = entityType.GetBaseHierarchy().Select(a => a.FullTypeName());

        var results = new List<navigationDescriptor>();

        foreach (var navigationProp in schema.GetNavigationProps(entityType))
        {
            var navigationDetails = new navigationDescriptor
            {
                name = navigationProp.Name,
                objectType = navigationProp.Type.FullName()
            };
            results.Add(navigationDetails);

            var declaredType = navigationProp.DeclaringType.FullTypeName();
            var navAnnotation = new effectiveAnnotation();
            // SkipWhile drops hierarchy entries until the declaring type is reached. Example: with
            // hierarchy [Ns.Base, Ns.Mid, Ns.Leaf] and the property declared on Ns.Mid, keys
            // "Ns.Mid/Nav" and "Ns.Leaf/Nav" are read. If the declaring type is not in the list,
            // nothing is merged.
            foreach (var behaviorType in behaviorTypes.SkipWhile(a => !a.Equals(declaredType)))
                MergeValues(navPropertyCache, $"{behaviorType}/{navigationProp.Name}", navAnnotation);

            var displayName = navAnnotation.Get<string>(ShortTerms.DisplayName);
            // Without a stored display name, the descriptor keeps whatever its initializer left.
            if (displayName != null) navigationDetails.displayName = displayName;

            var hideNavLink = navAnnotation.Get<bool?>(ShortTerms.HideFromNavigation);
            if (hideNavLink != null)
                navigationDetails.navigationHideContainer = hideNavLink.GetValueOrDefault();

            // Administrative clients get stored ordering values; other clients get ordering by
            // enumeration position.
            if (adminClient)
            {
                var expandOrder = navAnnotation.GetTermIntValue(ShortTerms.ExpandInNavigation);
                if (expandOrder != null)
                    navigationDetails.expandOrder = expandOrder.GetValueOrDefault();

                var navOrder = navAnnotation.GetTermIntValue(ShortTerms.NavigationPropertyPosition);
                // -1 is treated like no stored position, so navigationOrder keeps its default.
                if (navOrder != null && navOrder.Value != -1)
                    navigationDetails.navigationOrder = navOrder.Value;
            }
            else
            {
                // Counted after the Add above, so positions are 1-based: the first navigation
                // property gets 1 and the second gets 2.
                navigationDetails.navigationOrder = results.Count();
                navigationDetails.expandOrder = navigationDetails.navigationOrder;
            }
        }

        return results;
    }

    private IEnumerable<effectiveAnnotation> ReadHierarchyAnnotations(IEdmStructuredType baseType)
    {
        var groupedTypes = new List<Tuple<IEdmStructuredType, IEnumerable<string>>>();
        var complexTypes = new HashSet<IEdmComplexType>();
        // The true argument is passed to GetTypeHierarchy; each type in it is grouped with its own
        // base-hierarchy names, so a subtype merges its ancestors' values.
        foreach (var structuredType in schema.GetTypeHierarchy(baseType, true))
        {
            groupedTypes.Add(new Tuple<IEdmStructuredType, IEnumerable<string>>(structuredType,
                structuredType.GetBaseHierarchy().Select(a => a.FullTypeName()).ToArray()));
            var declaredProperties = schema.GetProperties(structuredType);
            // The HashSet removes complex types referenced by several hierarchy members, so each
            // is expanded once.
            complexTypes.UnionWith(declaredProperties.Select(p => p.Type.Definition.AsElementType() as IEdmComplexType)
                .Where(a => a != null));
        }

        foreach (var complexType in complexTypes)
        {
            // Complex types are added after the hierarchy types, so their entries follow in the
            // result.
            CollectComplexTypes(complexType, groupedTypes);
        }

        return ReadTypeGroupAnnotations(groupedTypes);
    }

    private IEnumerable<effectiveAnnotation> ReadTypeAnnotations(IEdmStructuredType structuredType)
    {
        var groupedTypes = new List<Tuple<IEdmStructuredType, IEnumerable<string>>>();
        // Unlike ReadHierarchyAnnotations, only this one type starts the group, plus the complex
        // types its properties reference.
        groupedTypes.Add(new Tuple<IEdmStructuredType, IEnumerable<string>>(structuredType,
            structuredType.GetBaseHierarchy().Select(a => a.FullTypeName()).ToArray()));
        var referencedTypes = schema.GetProperties(structuredType)
            .Select(p => p.Type.Definition.AsElementType() as IEdmComplexType).Where(a => a != null).Distinct();
        foreach (var referencedType in referencedTypes)
        {
            CollectComplexTypes(referencedType, groupedTypes);
        }

        return ReadTypeGroupAnnotations(groupedTypes);
    }

    private IEnumerable<effectiveAnnotation> ReadTypeGroupAnnotations(
        List<Tuple<IEdmStructuredType, IEnumerable<string>>> groupedTypes)
    {
        var results = new List<effectiveAnnotation>();
        foreach (var structuredType in groupedTypes)
        {
            var typeAnnotations = new effectiveAnnotation();
            var definedTypeName = structuredType.Item1.FullTypeName();
            // Type-level values are merged from every name in the base hierarchy, with no
            // skipping.
            foreach (var behaviorType in structuredType.Item2)
                MergeValues(typeCache, behaviorType, typeAnnotations);

            // Types with no merged values produce no entry.
            if (!typeAnnotations.IsEmpty())
            {
                typeAnnotations.SetObjectType("cyverex.graph.typeEffectiveAnnotation");
                typeAnnotations.target = definedTypeName;
                results.Add(typeAnnotations);
            }
        }

        foreach (var behaviorType in groupedTypes)
        {
            var definedTypeName = behaviorType.Item1.FullTypeName();
            foreach (var typeProperty in schema.GetProperties(behaviorType.Item1))
            {
                // Structural properties read propertyCache; any other kind reads navPropertyCache,
                // and CacheAnnotationsAsync fills the two caches from different object types.
                var collection = typeProperty.PropertyKind == EdmPropertyKind.Structural ? propertyCache : navPropertyCache;
                var declaredType = typeProperty.DeclaringType.FullTypeName();
                var propertyAnnotations = new effectiveAnnotation();
                // As in ReadNavigationAnnotations, hierarchy names before the declaring type are
                // skipped, so values stored on ancestors above the declaring type are not read.
                foreach (var targetHierarchyType in behaviorType.Item2.SkipWhile(a => !a.Equals(declaredType)))
                    MergeValues(collection, $"{targetHierarchyType}/{typeProperty.Name}", propertyAnnotations);

                if (!propertyAnnotations.IsEmpty())
                {
                    if (typeProperty.PropertyKind == EdmPropertyKind.Structural)
                        propertyAnnotations.SetObjectType("cyverex.graph.propertyEffectiveAnnotation");
                    else
                        propertyAnnotations.SetObjectType("cyverex.graph.navigationPropertyEffectiveAnnotation");

                    // The target uses the grouped type's name, not the declaring type's, so
                    // inherited properties are reported under the derived type.
                    propertyAnnotations.target = $"{definedTypeName}/{typeProperty.Name}";
                    results.Add(propertyAnnotations);
                }
            }

            // Open properties are not schema properties, so their entries come only from this
            // index and keep the target stored when the cache was built.
            if (openPropertyAnnotations.TryGetValue(definedTypeName, out var openProperties))
            {
                results.AddRange(openProperties.Select(x =>
                {
                    // Each entry is cloned before its object type is set.
                    var propAnnotation = x.Clone<effectiveAnnotation>();
                    propAnnotation.SetObjectType("cyverex.graph.propertyEffectiveAnnotation");
                    return propAnnotation;
                }));
            }
        }

        return results;
    }

    private effectiveAnnotation ReadPropertyAnnotations(IEdmStructuredType structuredType, IEdmProperty property)
    {
        var behaviorTypes = structuredType.GetBaseHierarchy().Select(a => a.FullTypeName());
        var declaredType = property.DeclaringType.FullTypeName();
        var propertyAnnotations = new effectiveAnnotation();
        var collection = property.PropertyKind == EdmPropertyKind.Structural ? propertyCache : navPropertyCache;
        // Same skip rule as the other property reads: merging starts at the declaring type in the
        // given type's hierarchy.
        foreach (var behaviorType in behaviorTypes.SkipWhile(a => !a.Equals(declaredType)))
            MergeValues(collection, $"{behaviorType}/{property.Name}", propertyAnnotations);

        // Null tells callers there are no stored values, rather than returning an empty entry.
        if (propertyAnnotations.IsEmpty()) return null;
        if (property.PropertyKind == EdmPropertyKind.Structural)
            propertyAnnotations.SetObjectType("cyverex.graph.propertyEffectiveAnnotation");
        else
            propertyAnnotations.SetObjectType("cyverex.graph.navigationPropertyEffectiveAnnotation");
        // The target uses the requested type, which for GetPropertyAnnotation(IEdmProperty) is the
        // declaring type.
        propertyAnnotations.target = $"{structuredType.FullTypeName()}/{property.Name}";
        return propertyAnnotations;
    }

    private void CollectComplexTypes(IEdmComplexType complexType,
        List<Tuple<IEdmStructuredType, IEnumerable<string>>> collected)
    {
        // If the type is already collected, its hierarchy is skipped, which also stops recursion
        // on complex types that reference themselves or each other.
        if (collected.Any(a => a.Item1 == complexType))
            return;

        foreach (var derivedType in schema.GetTypeHierarchy(complexType, true))
        {
            // Each derived type is checked separately, because it may have been collected through
            // another path.
            if (!collected.Any(a => a.Item1 == derivedType))
            {
                collected.Add(new Tuple<IEdmStructuredType, IEnumerable<string>>(derivedType,
                    derivedType.GetBaseHierarchy().Select(a => a.FullTypeName()).ToArray()));
                // DeclaredProperties is used here, while ReadTypeAnnotations uses
                // schema.GetProperties for the starting type.
                var referencedTypes = derivedType.DeclaredProperties
                    .Select(p => p.Type.Definition.AsElementType() as IEdmComplexType).Where(a => a != null).Distinct();
                foreach (var referencedType in referencedTypes)
                {
                    CollectComplexTypes(referencedType, collected);
                }
            }
        }
    }

    #endregion
    #region Helpers

    private bool IsValidTermValue(string valueName, string[] termsFilter)
    {
        // Keys that are not term names are always rejected, whatever the filter holds.
        var result = termStore.IsTermName(valueName);
        if (result && termsFilter != null && termsFilter.Any())
            result = termsFilter.Contains(valueName, StringComparer.OrdinalIgnoreCase);
        return result;
    }

    private static IEnumerable<schemaAnnotation> GetTargetAnnotations(IEnumerable<schemaAnnotation> annotations,
        string target)
    {
        // A null target matches nothing; otherwise targets are compared ignoring case, and null
        // targets are skipped.
        if (target == null)
            return Array.Empty<schemaAnnotation>();
        return annotations.Where(a =>
                a.target != null && a.target.Equals(target, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    private void MergeValues(ConcurrentDictionary<string, effectiveAnnotation> cache, string targetName,
        effectiveAnnotation result)
    {
        // A missing key is a no-op, so absent hierarchy levels cost only a lookup.
        if (!cache.TryGetValue(targetName, out var targetAnnotation)) return;
        foreach (var propValue in targetAnnotation)
        {
            // Null values and non-term keys are skipped, so a null at a later level never clears a
            // value merged from an earlier one.
            if (propValue.Value == null || !termStore.IsTermName(propValue.Key)) continue;
            result.Set(propValue.Key, propValue.Value);
        }
    }

    private async Task CacheAnnotationsAsync()
    {
        // Everything is built into new dictionaries first, so the live caches stay intact if
        // building fails.
        var annotations = await persistentSchema.BuildEffectiveAnnotationsAsync(schema);
        var newTypeAnnotations = new ConcurrentDictionary<string, effectiveAnnotation>();
        var newPropertyAnnotations = new ConcurrentDictionary<string, effectiveAnnotation>();
        var newNavPropAnnotations = new ConcurrentDictionary<string, effectiveAnnotation>();
        var newOperationAnnotations = new ConcurrentDictionary<string, effectiveAnnotation>();
        var newOpenPropertyAnnotations = new ConcurrentDictionary<string, ConcurrentBag<effectiveAnnotation>>();
        foreach (var annotation in annotations)
        {
            var objectType = annotation.objectType;
            var targetName = annotation.target;
            // Only operation annotations change the key; every other kind is keyed by its plain
            // target.
            var targetCacheKey = targetName;
            ConcurrentDictionary<string, effectiveAnnotation> targetCollection;
            switch (objectType)
            {
                case "cyverex.graph.typeAnnotation":
                {
                    targetCollection = newTypeAnnotations;
                    break;
                }
                case "cyverex.graph.propertyAnnotation":
                {
                    targetCollection = newPropertyAnnotations;
                    break;
                }
                case "cyverex.graph.navigationPropertyAnnotation":
                {
                    targetCollection = newNavPropAnnotations;
                    break;
                }
                case "cyverex.graph.operationAnnotation":
                {
                    targetCollection = newOperationAnnotations;
                    if (!string.IsNullOrEmpty(annotation.qualifier)) 
                        targetCacheKey = $"{targetName}_{annotation.qualifier}";
                    break;
                }
                default:
                {
                    // Annotations of any other object type are logged and dropped without creating
                    // a cache entry.
                    logger.Warn($"Unexpected annotation type: {objectType}");
                    continue;
                }
            }

            // Several stored annotations with the same key merge into one entry, in the order they
            // are enumerated.
            if(!targetCollection.TryGetValue(targetCacheKey, out var effectiveAnnotation))
            {
                effectiveAnnotation = new effectiveAnnotation { target = targetName};
                targetCollection.TryAdd(targetCacheKey, effectiveAnnotation);
            }

            foreach (var propValue in annotation)
            {
                if (propValue.Value == null ||
                    !termStore.IsTermName(propValue.Key)) continue;
                effectiveAnnotation.Set(propValue.Key, propValue.Value);
            }

            // Only qualified operation entries make the key differ from the target, so only they
            // get a qualifier value.
            if (targetCacheKey != targetName)
                effectiveAnnotation.Set("qualifier", annotation.qualifier);

            // Open-property status is read from the merged entry, so it can come from any earlier
            // annotation with the same target.
            if (objectType == "cyverex.graph.propertyAnnotation" &&
                effectiveAnnotation.Get(ShortTerms.IsOpenProperty, false))
            {
                // Example: target "Ns.Person/Nickname" groups under "Ns.Person", the name
                // ReadTypeGroupAnnotations looks up.
                var typeName = targetName.Split('/')[0];
                // The same entry object is placed both here and in the property cache.
                newOpenPropertyAnnotations.GetOrAdd(typeName, type => new ConcurrentBag<effectiveAnnotation>())
                    .Add(effectiveAnnotation);
            }
        }

        // The fields are swapped only after the loop, so readers keep seeing the previous caches
        // during a rebuild.
        typeCache = newTypeAnnotations;
        propertyCache = newPropertyAnnotations;
        navPropertyCache = newNavPropAnnotations;
        operationCache = newOperationAnnotations;
        openPropertyAnnotations = newOpenPropertyAnnotations;
    }

    public IEnumerable<effectiveAnnotation> GetInstanceAnnotations(GraphObject graphObject,
        IEdmStructuredType declaringType = null)
    {
        if (graphObject == null) return Enumerable.Empty<effectiveAnnotation>();

        if (declaringType == null && graphObject != null)
            declaringType = schema.GetStructuredType(graphObject.GetObjectType());

        if (declaringType == null) return Enumerable.Empty<effectiveAnnotation>();

        // Keys are prefixed with the type name and compared ignoring case.
        var instanceAnnotationBag = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
        var fullTypeName = declaringType.FullTypeName();
        // Only property names containing '@' count as instance annotations.
        foreach (var instanceAnnotation in graphObject.Properties.Where(p => p.Key.Contains('@')))
            instanceAnnotationBag.Add($"{fullTypeName}/{instanceAnnotation.Key}", instanceAnnotation.Value);

        var annotations = new Dictionary<string, effectiveAnnotation>();
        foreach (var instanceAnnotation in instanceAnnotationBag)
        {
            // Example: object key "Name@Display" on Ns.Person becomes "Ns.Person/Name@Display",
            // giving target "Ns.Person/Name" and term name "Display".
            var properties = instanceAnnotation.Key.Split('@');
            var term = termStore.FindTerm(properties[1]);
            // Parts that do not resolve to a known term are ignored.
            if (term == null) continue;
            effectiveAnnotation target;
            // All annotations on the same property collect into one entry per target.
            if (!annotations.TryGetValue(properties[0], out target))
            {
                target = new effectiveAnnotation();
                target.SetObjectType("cyverex.graph.propertyAnnotation");
                target.target = properties[0];
                annotations.Add(properties[0], target);
            }

            // The value is stored under the term's ValueName, not under the text from the key.
            target.Set(term.ValueName, instanceAnnotation.Value);
        }

        var result = new List<effectiveAnnotation>(annotations.Values);
        foreach (var typeProperty in declaringType.DeclaredProperties)
        {
            // Only properties typed as open complex types, or collections of them, are examined.
            if (typeProperty.Type.Definition.AsElementType() is not IEdmComplexType complexType ||
                !complexType.IsOpen) continue;
            // Nested objects are handled by recursion with the complex type as the declaring type,
            // so their targets carry the complex type's name.
            if (graphObject.Get(typeProperty.Name) is GraphObject propertyObject)
                result.AddRange(GetInstanceAnnotations(propertyObject, complexType));
        }

        return result;
    }

    #endregion
}
