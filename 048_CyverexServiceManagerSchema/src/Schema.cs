/*
 * Caches lookups over an OData EDM model: structured types by name, properties, bound operations,
 * vocabulary annotations, type hierarchies and entity paths rooted at singletons. Initialize must
 * run first; it stores the model, logs element counts and calls Reset, which clears every cache,
 * snapshots the structured types and singletons, and precomputes entity paths. Most lookups fill
 * concurrent dictionaries lazily through GetOrAdd, so later calls reuse results until the next
 * Reset. Property queries all go through GetPropertiesLookup, and CLR/EDM type mapping is passed
 * to the model helper.
 */
using System.Collections;
using System.Collections.Concurrent;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Extensions;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.ServiceManager.Schema;

public class Schema : ISchema
{
    private readonly ILog logger;

    /// <summary>
    /// FindProperty results keyed by the exact requested path string, such as "owner/name", using
    /// the default case-sensitive comparer.
    /// </summary>
    private readonly ConcurrentDictionary<string, IEdmProperty> properties;

    /// <summary>
    /// Filled only by GetStructuredType after a full-name miss, keyed by the name as the caller
    /// passed it.
    /// </summary>
    private readonly ConcurrentDictionary<string, IEdmStructuredType> structuredTypesByName;
    private readonly ConcurrentDictionary<string, IEdmStructuredType> structuredTypesByFullName;
    /// <summary>
    /// Keys join the full type name with the includeAbstracts flag, e.g. "NS.Device" + true gives
    /// "NS.DeviceTrue", so both variants are cached side by side.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<IEdmStructuredType>> typeHierarchies;

    /// <summary>
    /// Per binding type name, operations bound to a single instance, grouped by operation name.
    /// </summary>
    private readonly
        ConcurrentDictionary<string, ILookup<string, IEdmOperation>>
        typeOperations;

    /// <summary>
    /// Same as typeOperations but for operations bound to a collection of the type; the two sets
    /// differ for one type name.
    /// </summary>
    private readonly
        ConcurrentDictionary<string, ILookup<string, IEdmOperation>>
        collectionOperations;

    /// <summary>
    /// Keyed by annotation target string; a miss is stored as null, so it is not searched again
    /// until Reset.
    /// </summary>
    private readonly ConcurrentDictionary<string, Operation?> operations;

    private readonly ConcurrentDictionary<IEdmStructuredType, HashSet<string>> structuralProps;
    private readonly ConcurrentDictionary<IEdmStructuredType, List<IEdmNavigationProperty>> navigationProps;

    /// <summary>
    /// Case-insensitive name-to-property map per type, the source for GetProperties, GetProperty
    /// and the structural and navigation caches.
    /// </summary>
    private readonly ConcurrentDictionary<IEdmStructuredType, Dictionary<string, IEdmProperty>>
        typeProperties;

    /// <summary>
    /// Annotations per target, grouped by the term's full name.
    /// </summary>
    private readonly
        ConcurrentDictionary<IEdmVocabularyAnnotatable, ILookup<string, IEdmVocabularyAnnotation>>
        annotation;

    /// <summary>
    /// Entity paths per entity type, each array sorted longest FullPath first; null until Reset has
    /// run BuildEntityPaths.
    /// </summary>
    private Dictionary<IEdmStructuredType, EntityPath[]>? paths;
    private readonly IModelHelper modelHelper;
    private IEdmModel? model;
    /// <summary>
    /// Serializes annotation enumeration, because GetOrAdd can run the factory on several threads
    /// at once for the same key.
    /// </summary>
    private readonly object annotationLock = new();

    /// <summary>
    /// Snapshot of the model's structured types, replaced on each Reset; used by full-name lookup,
    /// FindProperty and GetTypeHierarchy.
    /// </summary>
    private HashSet<IEdmStructuredType> structuredTypes = new();

    private HashSet<EdmSingleton> singletons = new();

    /// <summary>
    /// Creates empty caches only; until Initialize supplies a model, Initialized is false and most
    /// lookups return null or fail on the missing model.
    /// </summary>
    public Schema(ILog logger, IModelHelper modelHelper)
    {
        this.logger = logger;
        this.modelHelper = modelHelper;
        
        structuralProps = new ConcurrentDictionary<IEdmStructuredType, HashSet<string>>();
        navigationProps = new ConcurrentDictionary<IEdmStructuredType, List<IEdmNavigationProperty>>();
        
        typeProperties =
            new ConcurrentDictionary<IEdmStructuredType, Dictionary<string, IEdmProperty>>();

        properties = new ConcurrentDictionary<string, IEdmProperty>();
        structuredTypesByName = new ConcurrentDictionary<string, IEdmStructuredType>(StringComparer.OrdinalIgnoreCase);
        structuredTypesByFullName = new ConcurrentDictionary<string, IEdmStructuredType>(StringComparer.OrdinalIgnoreCase);

        annotation =
            new ConcurrentDictionary<IEdmVocabularyAnnotatable, ILookup<string, IEdmVocabularyAnnotation>>();

        typeOperations = new ConcurrentDictionary<string, ILookup<string, IEdmOperation>>();
        collectionOperations = new ConcurrentDictionary<string, ILookup<string, IEdmOperation>>();

        typeHierarchies = new ConcurrentDictionary<string, List<IEdmStructuredType>>();
        operations = new ConcurrentDictionary<string, Operation?>();
    }

    public IEdmModel? Model => model;

    /// <summary>
    /// Becomes true once Initialize assigns a model; Reset does not change it.
    /// </summary>
    public bool Initialized => model != null;

    public IEdmEntityType? GetEntityType(string name)
    {
        return GetStructuredType(name) as IEdmEntityType;
    }

    public IEnumerable<IEdmEntityType> GetEntityTypes()
    {
        // Requires Initialize; with no model the null-forgiving access throws
        // NullReferenceException.
        return model!.SchemaElements.OfType<IEdmEntityType>().ToArray();
    }

    /// <inheritdoc />
    public IEdmStructuredType? GetStructuredType(string? name)
    {
        // Returns null before Initialize, so callers cannot tell an unknown name from an unloaded
        // schema.
        if (name == null || model == null)
            return null;

        var res = GetStructuredTypeByFullName(name);
        if (res != null)
            return res;

        // Full-name lookup has missed, so try names cached from earlier short-name searches.
        structuredTypesByName.TryGetValue(name, out res);
        if (res != null)
            return res;
        // Scans in model order and accepts a short or full name case-insensitively; if two
        // namespaces declare the same short name, the first one in the model wins.
        res = model.SchemaElements.Where(item => item is IEdmStructuredType).FirstOrDefault(item =>
                name.Equals(item.Name, StringComparison.OrdinalIgnoreCase) ||
                name.Equals(item.FullName(), StringComparison.OrdinalIgnoreCase))
            as IEdmStructuredType;
        // Only hits are cached; an unknown name is rescanned on every call.
        if (res != null)
            structuredTypesByName.TryAdd(name, res);
        return res;
    }

    public IEdmType? GetEdmType(string? type)
    {
        if (type == null)
            return null;

        // For "Collection(NS.Device)", splitting on '(' and ')' gives ["Collection", "NS.Device",
        // ""], and index 1 is the element type name.
        var collection = type.StartsWith("Collection(", StringComparison.OrdinalIgnoreCase);
        if (collection) type = type.Split('(', ')')[1];

        IEdmType? res;
        //Internals are found both with GetStructuredType and FindDeclaredType.
        //if any changes are made to internal data model for some reason
        //these might need to be refactored.
        res = GetStructuredType(type);
        // Not a structured type, so look for other declared types in the model, then in the core
        // model that holds the Edm primitive types.
        if (res == null)
            res = model!.FindDeclaredType(type);
        if (res == null)
            res = EdmCoreModel.Instance.FindDeclaredType(type);
        // The element is wrapped as a non-nullable reference in a collection type; if the element
        // cannot be resolved, null is returned even for a collection name.
        return res != null && collection ? new EdmCollectionType(res.ToTypeReference(false)) : res;
    }

    /// <inheritdoc />
    public IEnumerable<string> GetStructuralProps(IEdmStructuredType type)
    {
        // Built once per type from the property map; the name set is case-insensitive.
        return structuralProps.GetOrAdd(type,
            _ => GetProperties(type).Where(p => p.PropertyKind == EdmPropertyKind.Structural)
                .Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    /// <inheritdoc />
    public IEnumerable<IEdmNavigationProperty> GetNavigationProps(IEdmStructuredType type)
    {
        return navigationProps.GetOrAdd(type,
            _ => GetProperties(type).Where(p => p.PropertyKind == EdmPropertyKind.Navigation)
                .OfType<IEdmNavigationProperty>().ToList());
    }

    /// <inheritdoc />
    public bool IsNavigationProperty(IEdmStructuredType? type, string? name)
    {
        // Name match is case-insensitive; the type is passed on unchecked to GetNavigationProps.
        return GetNavigationProps(type!).Any(item => item.Name.Equals(name!, StringComparison.OrdinalIgnoreCase));
    }

    /// <inheritdoc />
    public EntitySets? GetEntityPaths(IEdmEntityType? type)
    {
        // Returns null for a null type or before BuildEntityPaths has run.
        if (type == null || paths == null)
            return null;
        paths.TryGetValue(type, out var res);
        // With no entry of its own, the type inherits its nearest ancestor's paths; e.g. if Laptop
        // derives from Device and only Device has paths, the result has Device as MatchedType and
        // ExactMatch false.
        if (res == null && type.BaseType != null)
        {
            var bentity = GetEntityPaths(type.BaseType as IEdmEntityType);
            if (bentity != null)
                bentity.ExactMatch = false;
            return bentity;
        }

        // Reached when the type has its own entry or no base type; in the latter case Paths is
        // empty and ExactMatch false.
        return new EntitySets
               {
                   Paths = res ?? Array.Empty<EntityPath>(),
                   MatchedType = type,
                   ExactMatch = res != null && res.Any()
               };
    }

    /// <inheritdoc />
    public IEnumerable<IEdmProperty>? GetProperties(IEdmStructuredType? type)
    {
        if (type == null)
            return null;
        var lookup = GetPropertiesLookup(type);
        var enums = lookup?.Values;
        return enums ?? Enumerable.Empty<IEdmProperty>();
    }

    /// <inheritdoc />
    public Dictionary<string, IEdmProperty>? GetPropertiesLookup(IEdmStructuredType? type)
    {
        if (type == null)
            return null;

        // Built once per type from Properties(), which includes inherited members. Names that
        // collide case-insensitively keep the first property, and every property whose name is
        // ordinally equal to the rejected one is logged.
        return typeProperties.GetOrAdd(type, _ =>
                                             {
                                                 var res = new Dictionary<string, IEdmProperty>(StringComparer.OrdinalIgnoreCase);
                                                 var items = type.Properties().ToArray();
                                                 foreach (var prop in items)
                                                 {
                                                     var added = res.TryAdd(prop.Name, prop);
                                                     if (!added)
                                                     {
                                                         foreach (var item in items.Where(n => n.Name == prop.Name))
                                                             logger.Error(
                                                                 $"Schema: property {item.Name} duplication " +
                                                                 $"on type {type.FullTypeName()}" +
                                                                 $" Prop type: {item.Type.FullName()}");
                                                     }
                                                 }

                                                 return res;
                                             });
    }

    /// <inheritdoc />
    public IEdmNavigationProperty? GetNavigationProperty(IEdmStructuredType? type, string? name)
    {
        // Scans the cached values instead of a keyed lookup, because the property kind must also
        // match.
        return GetProperties(type)?.FirstOrDefault(item =>
            item.PropertyKind == EdmPropertyKind.Navigation &&
            item.Name.Equals(name!, StringComparison.OrdinalIgnoreCase)) as IEdmNavigationProperty;
    }

    /// <inheritdoc />
    public IEdmProperty? GetStructuredProperty(IEdmStructuredType? type, string? name)
    {
        return GetProperties(type)?.FirstOrDefault(item =>
            item.PropertyKind == EdmPropertyKind.Structural &&
            item.Name.Equals(name!, StringComparison.OrdinalIgnoreCase));
    }

    /// <inheritdoc />
    public IEdmProperty? GetProperty(IEdmStructuredType? type, string? name)
    {
        var lookup = GetPropertiesLookup(type);
        if (lookup == null)
            return null;
        // Case-insensitive dictionary lookup; a null name makes Dictionary throw
        // ArgumentNullException.
        lookup.TryGetValue(name!, out var value);
        return value;
    }

    /// <inheritdoc />
    public IEnumerable<Operation?> GetOperations(IEdmStructuredType type, bool collection)
    {
        var res = new List<Operation?>();
        // Flattens the name groups, which already include operations bound to base types, and
        // converts each operation.
        foreach (var item in GetBoundOperations(type, collection).SelectMany(item => item))

            res.Add(item.Convert());
        return res;
    }

    /// <inheritdoc />
    public IEnumerable<Operation?> GetOperations(IEdmStructuredType type)
    {
        // Instance-bound operations come first, then collection-bound ones.
        return GetOperations(type, false).Concat(GetOperations(type, true)).ToArray();
    }

    /// <inheritdoc />
    public IEnumerable<IEdmSingleton> GetSingletons()
    {
        // Returns the live set, which Reset replaces rather than mutates.
        return singletons;
    }

    /// <inheritdoc />
    public ILookup<string, IEdmOperation> GetBoundOperations(IEdmType? edmType, bool collection)
    {
        return GetBoundOperations(edmType.FullTypeName(), collection);
    }

    /// <inheritdoc />
    public ILookup<string, IEdmOperation> GetBoundOperations(string type, bool collection)
    {
        // Collection and instance bindings use separate caches because one type name yields
        // different operation sets.
        if (collection)
            return collectionOperations.GetOrAdd(type,
                                                 _ => FindBoundOperations(type, true));

        return typeOperations.GetOrAdd(type,
                                       _ => FindBoundOperations(type, false));
    }

    /// <inheritdoc />
    public Operation? GetOperation(string operationTarget)
    {
        // Both matches and misses are cached per target string.
        return operations.GetOrAdd(operationTarget,
                                   _ =>
                                   {
                                       // Scans actions and functions for one whose annotation
                                       // target equals the given string, ignoring case; the first
                                       // match wins.
                                       if (Model!.SchemaElements.Where(se =>
                                               se.SchemaElementKind == EdmSchemaElementKind.Action ||
                                               se.SchemaElementKind == EdmSchemaElementKind.Function).FirstOrDefault(d =>
                                               string.Equals(d.GetAnnotationTarget(null), operationTarget,
                                                             StringComparison.OrdinalIgnoreCase)) is not
                                           IEdmOperation op)
                                           return null;
                                       return op.Convert();
                                   });
    }

    public IEnumerable<Operation?> FindOperations(string operationName)
    {
        // A '(' marks a target string for one specific overload, which goes through GetOperation;
        // a plain name returns every action or function whose full or short name matches, so all
        // overloads come back.
        if (operationName.Contains('('))
        {
            var o = GetOperation(operationName);

            return o == null ? Array.Empty<Operation>() : new[] { o };
        }

        return Model!.SchemaElements
                    .Where(se => se.SchemaElementKind == EdmSchemaElementKind.Function ||
                                 se.SchemaElementKind == EdmSchemaElementKind.Action)
                    .OfType<IEdmOperation>()
                    .Where(a => string.Equals(a.FullName(), operationName, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(a.Name, operationName, StringComparison.OrdinalIgnoreCase))
                    .Select(a => a.Convert()).ToArray();
    }

    private ILookup<string, IEdmOperation> FindBoundOperations(string type, bool collection)
    {
        // Rebuilt on each cache miss, grouping bound operations by the full name of their first
        // (binding) parameter's type, which for collection binding has the form
        // "Collection(NS.T)".
        var allOperations =
            model!.SchemaElements.Where(se => se.SchemaElementKind == EdmSchemaElementKind.Function ||
                                              se.SchemaElementKind == EdmSchemaElementKind.Action).OfType<IEdmOperation>()
                .Where(i => i.IsBound && i.Parameters != null && i.Parameters.Any()).ToLookup(
                    i => i.Parameters!.First().Type.Definition.FullTypeName());

        var schema = GetStructuredTypeByFullName(type);
        // Types that are not structured, such as primitives, get only their direct bindings, with
        // no inheritance walk.
        if (schema == null)
        {
            var typeName = collection ? "Collection(" + type + ")" : type;
            return allOperations[typeName].ToLookup(item => item.Name, StringComparer.OrdinalIgnoreCase);
        }

        var operations = new List<IEdmOperation>();

        // Walks the type and then each base type; for Laptop : Device with collection binding it
        // collects "Collection(NS.Laptop)" and then "Collection(NS.Device)" operations.
        do
        {
            var typeName = collection ? "Collection(" + type + ")" : type;
            operations.AddRange(allOperations[typeName]);

            type = schema.BaseType?.FullTypeName();
            if (type == null)
                break;

            schema = GetStructuredTypeByFullName(type);
        } while (schema != null);

        // Grouping by name ignoring case puts a base type's operation in the same group as a
        // derived one with the same name.
        return operations.ToLookup(item => item.Name, StringComparer.OrdinalIgnoreCase);
    }

    public ILookup<string, IEdmVocabularyAnnotation>? GetAnnotations(IEdmVocabularyAnnotatable? target)
    {
        if (target == null)
            return null;
        return annotation.GetOrAdd(target,
                                   _ =>
                                   {
                                       // The factory result is what GetOrAdd stores, so the lock
                                       // only covers enumerating the model's annotations for this
                                       // target.
                                       lock (annotationLock)
                                       {
                                           return target.VocabularyAnnotations(model)
                                                        .ToLookup(
                                                             item =>
                                                                 item.Term
                                                                     .FullName(),
                                                             StringComparer
                                                                 .OrdinalIgnoreCase);
                                       }
                                   });
    }

    ///<inheritdoc/>
    public Type? GetClrType(IEdmType? type)
    {
        if (type == null)
            return null;
        return modelHelper.GetClrType(Model, type);
    }

    ///<inheritdoc/>
    public Type? GetClrType(string objectType)
    {
        // Accepts "Collection(...)" names too, since GetEdmType unwraps them.
        var edmType = GetEdmType(objectType);
        if (edmType == null)
            return null;
        return modelHelper.GetClrType(Model, edmType);
    }

    /// <inheritdoc />
    public IEdmType? GetEdmType(Type clrType)
    {
        return modelHelper.GetEdmType(Model, clrType);
    }

    /// <inheritdoc />
    public void Initialize(IEdmModel model)
    {
        // Assigned before Reset, which reads the model to rebuild the snapshots.
        this.model = model;
        var functionsLength = model.SchemaElements
                                   .Where(
                                        se =>
                                            se.SchemaElementKind ==
                                            EdmSchemaElementKind.Function)
                                   .Count();
        var actionsLength = model.SchemaElements
                                 .Where(
                                      se =>
                                          se.SchemaElementKind == EdmSchemaElementKind.Action)
                                 .Count();
        // TypeDefinition is the element kind for type declarations, so the type test separates
        // entity from complex counts.
        var entityTypeCount = model.SchemaElements
                                   .Where(
                                        se =>
                                            se.SchemaElementKind ==
                                            EdmSchemaElementKind
                                                .TypeDefinition
                                            && se is IEdmEntityType)
                                   .Count();
        var complexTypeCount = model.SchemaElements
                                    .Where(
                                         se =>
                                             se.SchemaElementKind ==
                                             EdmSchemaElementKind
                                                 .TypeDefinition
                                             && se is IEdmComplexType)
                                    .Count();
        var annotationsLength = model.VocabularyAnnotations.Count();

        logger.Info(
            $@"Schema loaded. Entities: {entityTypeCount} Complex: {complexTypeCount
            } Actions: {actionsLength} Functions: {functionsLength
            } Annotations: {annotationsLength}");

        // Caches from any earlier model are discarded and snapshots rebuilt for this one.
        Reset();
    }

    /// <summary>
    /// Requires a model; calling it again keeps the model but drops every cached result and
    /// rebuilds the snapshots and paths.
    /// </summary>
    public void Reset()
    {
        typeProperties.Clear();
        navigationProps.Clear();
        typeHierarchies.Clear();
        structuralProps.Clear();
        properties.Clear();
        structuredTypesByName.Clear();
        structuredTypesByFullName.Clear();
        annotation.Clear();
        typeOperations.Clear();
        collectionOperations.Clear();
        operations.Clear();

        structuredTypes = model!.SchemaElements.OfType<IEdmStructuredType>().ToHashSet();
        // When the model has no entity container this leaves singletons empty. GetSingletons and
        // BuildEntityPaths then operate on an empty set.
        singletons = model.EntityContainer?.Singletons().OfType<EdmSingleton>().ToHashSet() ?? new HashSet<EdmSingleton>();
        // Runs last because it reads the singletons just built and resolves a type by name, which
        // fills the fresh name caches.
        BuildEntityPaths();
    }

    /// <inheritdoc />
    public IEdmProperty? FindProperty(string propName)
    {
        properties.TryGetValue(propName, out var property);
        if (property != null)
            return property;
        // Path segments are separated by '/', e.g. "owner/name" gives ["owner", "name"].
        var propNames = propName.Split('/');

        // OrderBy on a bool puts false first, so entity types are tried before complex types; the
        // first type that resolves the whole path wins and is cached.
        foreach (var st in structuredTypes.OrderBy(item => item is IEdmComplexType).ToArray())
        {
            property = DeepPropertyCheck(propNames, st);
            if (property != null)
            {
                properties.TryAdd(propName, property);
                return property;
            }
        }

        return null;
    }

    private IEdmProperty? DeepPropertyCheck(IEnumerable<string> propName, IEdmStructuredType? type)
    {
        // Structural properties are tried before navigation properties, and names match
        // case-insensitively.
        foreach (var prop in GetProperties(type)!.OrderBy(item => item.PropertyKind == EdmPropertyKind.Navigation))
        {
            if (prop == null)
                continue;
            if (!prop.Name.Equals(propName.First(), StringComparison.OrdinalIgnoreCase))
                continue;

            if (propName.Count() == 1)
                return prop;

            var rest = propName.Skip(1);

            // AsElementType unwraps collections, so paths can pass through collection-valued
            // properties. The nested result is returned even when null, ending the search in this
            // type.
            if (prop.Type.Definition.AsElementType() is IEdmStructuredType)
                return DeepPropertyCheck(rest, prop.Type.Definition.AsElementType() as IEdmStructuredType);
        }

        return null;
    }

    /// <inheritdoc />
    public HashSet<IEdmEntityType> GetEntityHierarchy(string objectType)
    {
        var type = GetEntityType(objectType);
        // Includes abstract types, then keeps only entity types.
        return GetTypeHierarchy(type, true).OfType<IEdmEntityType>().ToHashSet();
    }

    /// <inheritdoc />
    public IEnumerable<IEdmStructuredType> GetTypeHierarchy(IEdmStructuredType? type, bool includeAbstracts)
    {
        if (type == null)
            return Enumerable.Empty<IEdmStructuredType>();

        // The hierarchy includes the type itself and every structured type in the snapshot derived
        // from it, directly or indirectly.
        return typeHierarchies.GetOrAdd(type.FullTypeName() + includeAbstracts,
                                        _ =>
                                        {
                                            var types = structuredTypes
                                                       .Where(item => item.IsEqualOrDerivedFrom(type));
                                            return includeAbstracts
                                                       ? types.ToList()
                                                       : types.Where(tt => !tt.IsAbstract).ToList();
                                        });
    }


    /// <inheritdoc />
    public bool IsDerivedOrSameType(string? baseTypeName, string? derivedTypeName)
    {
        var baseStructType = GetStructuredType(baseTypeName);
        return GetStructuredType(derivedTypeName).IsEqualOrDerivedFrom(baseStructType);
    }

    private IEdmStructuredType? GetStructuredTypeByFullName(string? fullName)
    {
        if (fullName == null || model == null)
            return null;
        // Cache first, then a case-insensitive scan of the snapshot; only hits are cached.
        structuredTypesByFullName.TryGetValue(fullName, out var result);
        if (result != null)
            return result;
        result = structuredTypes.FirstOrDefault(item =>
                                                    string.Compare(item.FullTypeName(), fullName, true) == 0);
        if (result != null)
            structuredTypesByFullName.TryAdd(fullName, result);
        return result;
    }

    private void BuildEntityPaths()
    {
        var graphEntity = GetEntityType("cyverex.graph.entity");
        var result = new Dictionary<IEdmStructuredType, List<EntityPath>>();

        // Each singleton adds a path for its own type and one path per collection-valued
        // navigation property; e.g. singleton "Root" with collection "Devices" of NS.Device gives
        // NS.Device the path "Root/Devices".
        foreach (var rootPath in GetSingletons())
        {
            var rootType = rootPath.EntityType();
            var rootName = rootPath.Name;

            EntityPath CreatePath(string fullPath)
            {
                return new EntityPath
                       {
                           RootName = rootName,
                           RootType = rootType,
                           FullPath = fullPath
                       };
            }

            // The root path is the singleton's name alone.
            AddPath(rootType, CreatePath(rootPath.Name));
            
            foreach (
                var prop in rootType.Properties().Where(
                                                        p =>
                                                            p.PropertyKind
                                                         == EdmPropertyKind.Navigation
                                                      && p.Type.IsCollection()))
            //We exclude navigation properties that are from type GraphEntity
            //GraphEntity has few navigation properties that can be reached from all
            //entities. This brings lots of conflicts.
                if (prop.Type.Definition.AsElementType() is IEdmEntityType et &&
                    et != graphEntity)
                    AddPath(et, CreatePath(rootName + "/" + prop.Name));
        }

        // Longest first, so "Root/Devices" precedes "Root" when a type has both.
        paths = result.ToDictionary(p => p.Key,
                                    p => p.Value.OrderByDescending(item => item.FullPath.Length).ToArray());

        // A type reached from several singletons or properties collects all of its paths in one
        // list.
        void AddPath(IEdmEntityType entityType, EntityPath path)
        {
            if (!result.TryGetValue(entityType, out var list))
                result[entityType] = new List<EntityPath> { path };
            else
                list.Add(path);
        }
    }

    /// <inheritdoc />
    public IEnumerable<IEdmProperty> GetInstanceProperties(GraphObject? graphObject,
                                                             IEnumerable<string>? complexPropertyPaths,
                                                             IEdmStructuredType? declaringType = null)
    {
        // Without an explicit declaring type, it is resolved from the object's own type name.
        if (declaringType == null && graphObject != null)
            declaringType = GetStructuredType(graphObject.GetObjectType());

        if (declaringType == null)
            return Enumerable.Empty<IEdmProperty>();

        var req = GetProperties(declaringType)!;
        // With no object, only the schema's declared properties are returned.
        if (graphObject == null)
            return req;

        var objProps = new List<IEdmProperty>(req);

        // Schema names, case-insensitive, used to skip object keys already covered by the schema.
        var schemaPropNames = new HashSet<string>(req.Select(x => x.Name), StringComparer.InvariantCultureIgnoreCase);

        //if complex nesting is not null then start with these nested properties
        if (complexPropertyPaths != null)
            foreach (var path in complexPropertyPaths)
            {
                // Descends one nested object per path segment; if any step is missing or not a
                // GraphObject, only the schema properties are returned.
                graphObject = graphObject.Get(path) as GraphObject;
                if (graphObject == null)
                {
                    return objProps;
                }
            }

        // Only keys not declared on the schema type are added, each once regardless of case.
        foreach (var key in graphObject.GetPropertyNames().Select(PropName.RemoveType).Distinct(StringComparer.InvariantCultureIgnoreCase).Where(x => !schemaPropNames.Contains(x)))
        {
            // Reads the key's "@odata.type" value, defaulting to "#String", and strips '#' before
            // resolving it, so "#Collection(NS.Tag)" resolves through GetEdmType as a collection.
            var t = graphObject.Get(key + "@odata.type", "#String");
            var type = GetEdmType(t.TrimStart('#'));
            //we may have properties that wont produce a type
            //and also since graphObject properties not able to tell the type of the collection
            //we create empty arrays as object[] despite the original type is IEnumerable<Service>
            //in these cases
            if (type == null)
                continue;
            // Each extra key becomes a nullable structural property declared on the resolved type.
            objProps.Add(new EdmStructuralProperty(declaringType!, key, type.ToTypeReference(true)));
        }

        return objProps;
    }
}
