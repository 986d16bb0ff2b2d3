/*
 * Makes the synthetic "objectName" attribute usable on reads and writes. Before a search or get,
 * it rewrites selection, ordering and filtering of objectName into the entity type's native
 * properties, taken from the type's name-generation annotation. After a get, create or
 * collection-returning action, it computes objectName on the returned objects. Annotations are
 * resolved once per entity type and kept in a concurrent dictionary until ResetAsync clears it.
 * Names join the annotated property values with " | ", falling back to "type | id" when nothing is
 * produced and the read is not a delta.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;
using MoreLinq;
using Newtonsoft.Json.Linq;

namespace Cyverex.ServiceManager.Policy;

/// <summary>
/// The schema-cache contract is met through ResetAsync, which empties the per-type annotation
/// cache.
/// </summary>
internal sealed class ObjectNamePolicy : Contracts.Policy, ISchemaCache
{
    private readonly IAnnotationService annotationService;
    private readonly ISchema schema;
    /// <summary>
    /// Values can be null for types without a generation rule, so those types are cached as having
    /// no annotation too.
    /// </summary>
    private readonly ConcurrentDictionary<IEdmEntityType, ObjectNameAnnotation> nameAnnotations;

    public ObjectNamePolicy(ILog logger, IAnnotationService annotationService, ISchema schema) : base(logger, PolicyType.Preprocessor, BuiltinPolicyId.ObjectName)
    {
        this.annotationService = annotationService;
        this.schema = schema;
        this.nameAnnotations = new ConcurrentDictionary<IEdmEntityType, ObjectNameAnnotation>();
    }

    /// <summary>
    /// All three rewrites use the same annotation; selection, ordering and filtering are each
    /// handled independently.
    /// </summary>
    public override Task PreSearchAsync(SearchRequest request)
    {
        var nameAnnotation = this.GetNameAnnotation(request.EntityType);
        this.HandleSelection(request, nameAnnotation);
        this.HandleSorting(request, nameAnnotation);
        this.HandleFiltering(request, nameAnnotation);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the selection is adjusted here; the name itself is computed later in PostGetAsync.
    /// </summary>
    public override Task PreGetAsync(GetObjectRequest request)
    {
        var nameAnnotation = this.GetNameAnnotation(request.EntityType);
        this.HandleSelection(request, nameAnnotation);
        return Task.CompletedTask;
    }

    public override Task PostGetAsync(GetObjectRequest request)
    {
        // The cast assumes the response is an EntityRequestResponse; any other response type
        // throws InvalidCastException.
        var entity = ((EntityRequestResponse) request.GetResponse()).Item;
        if (entity is null)
            return Task.CompletedTask;

        // The original selection is checked because HandleSelection may have removed objectName
        // from the current selection.
        if (request.Attributes.IsOriginallySelectedOrDefault("objectName"))
        {
            // The object's own objectType wins over the requested type, so a derived type uses its
            // own annotation.
            this.SetName(entity, this.schema.GetEntityType(entity.GetObjectType()) ?? request.EntityType, request.QueryOptions.IsDelta);
        }

        if (!request.Attributes.Expanded.Any())
            return Task.CompletedTask;

        var isDelta = request.QueryOptions.IsDelta;
        // Each expanded navigation uses its property's element type as fallback; single objects
        // and collections are named, and any other value, including null, is skipped.
        foreach (string expandedName in request.Attributes.Expanded)
        {
            var navProperty = this.schema.GetNavigationProperty(request.EntityType, expandedName);
            var expandedEntityType = navProperty?.Type.Definition.AsElementType() as IEdmEntityType;
            var expandedObj = entity.Get(expandedName);
            if (expandedObj is GraphObject o)
            {
                this.SetName(o, this.schema.GetEntityType(o.GetObjectType()) ?? expandedEntityType, isDelta);
            }
            else if (expandedObj is IEnumerable<GraphObject> l)
            {
                l.ForEach(x => this.SetName(x, this.schema.GetEntityType(x.GetObjectType()) ?? expandedEntityType, isDelta));
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Created entities are never treated as delta, so the "type | id" fallback always applies.
    /// </summary>
    public override Task PostCreateAsync(CreateRequest request)
    {
        var result = request.CreatedEntity;
        this.SetName(result, this.schema.GetEntityType(result.GetObjectType()) ?? request.EntityType, false);
        return Task.CompletedTask;
    }

    public override Task PostExecuteAsync(ActionRequest request)
    {
        if (!request.IsEntityCollection)
            return Task.CompletedTask;

        var response = request.GetResponse()?.Result as IEnumerable<GraphObject>;
        if (response is null)
            return Task.CompletedTask;

        foreach (var entity in response)
        {
            // Entities without an objectType string are skipped and get no name.
            var objectType = entity.Get<string>("objectType", null);
            if (objectType is null)
                continue;

            var type = this.schema.GetEntityType(objectType);
            this.SetName(entity, type ?? request.ReturnType as IEdmEntityType, false);
        }

        return Task.CompletedTask;
    }

    public Task ResetAsync()
    {
        this.nameAnnotations.Clear();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only DateTime and DateTimeOffset are reformatted; other values pass through and string.Join
    /// later renders them with ToString.
    /// </summary>
    private static object FormatValue(object value)
    {
        if (value is DateTime dateTime)
        {
            value = DateExtension.FormatWithTimeZone(dateTime, false);
        }
        else if (value is DateTimeOffset dateTimeOffset)
        {
            value = DateExtension.FormatWithTimeZone(dateTimeOffset);
        }

        return value;
    }

    /// <summary>
    /// An existing objectName is never overwritten. With NativeProperties ["displayName",
    /// "Mail:mail"], displayName "Ann" and mail null, the name is "Ann"; with mail "a@b" it is "Ann
    /// | Mail: a@b".
    /// </summary>
    private void SetName(GraphObject? entity, IEdmEntityType? entityType, bool delta)
    {
        if (entity is null || entity.IsValueSet("objectName"))
            return;

        var nameAnnotation = this.GetNameAnnotation(entityType);
        string objectName = null;
        if (nameAnnotation?.NativeProperties?.Any() == true)
        {
            objectName = string.Join(" | ", nameAnnotation.NativeProperties
                .Select(p =>
                {
                    // Entries of the form "label:property" read the property after the colon and
                    // prefix its value with the label; a null value drops the entry.
                    var split = p.Split(":");
                    if (split.Length > 1)
                    {
                        var val = entity.Get(split[1]);
                        if (val is null)
                            return null;

                        return $"{split[0]}: {FormatValue(val)}";
                    }

                    return FormatValue(entity.Get(p));
                })
                .Where(item => item is not null));
        }

        // The fallback prefers originalId over id, giving for example "user | 42"; delta reads
        // skip it, so objects without annotated values stay unnamed.
        if (string.IsNullOrEmpty(objectName) && !delta)
        {
            var id = entity.GetOriginalId() ?? entity.GetId();
            if (id != null)
            {
                objectName = (entity.GetObjectType() ?? entityType.FullTypeName()) + " | " + id;
            }
        }

        if (!string.IsNullOrEmpty(objectName))
        {
            // For the microsoft.ad namespace, a name split by "\nDEL:" into exactly two parts
            // whose second part parses as a GUID keeps only the first part.
            if (entityType?.Namespace == "microsoft.ad")
            {
                var objectNameSplit = objectName.Split("\nDEL:");
                if (objectNameSplit.Length == 2
                    && Guid.TryParse(objectNameSplit.Last(), out var _))
                {
                    objectName = objectNameSplit.First();
                }
            }

            entity.Set("objectName", objectName, false);
        }
    }

    /// <summary>
    /// Nothing is done unless objectName is selected and the selection is explicit. Without an
    /// annotation, id, originalId and objectType are added so the fallback name can be built. With
    /// one, the last colon segment of each entry is added. objectName itself stays selected only if
    /// some entry's last segment is objectName, meaning it is stored natively.
    /// </summary>
    private void HandleSelection(ReadRequest request, ObjectNameAnnotation? annotation)
    {
        // make sure objectName is persisted if objectName is needed
        if (request.Attributes.IsSelectedOrDefault("objectName")
            && request.Attributes.Selected.Any())
        {
            if (annotation is null || !(annotation.NativeProperties?.Any() is true))
            {

                request.Attributes.AddSelected("id");
                request.Attributes.AddSelected("originalId");
                request.Attributes.AddSelected("objectType");
                return;
            }

            // if last(:) property is not objectName remove objectName
            if (!annotation.NativeProperties
                .Any(item => item.Split(":", StringSplitOptions.None).LastOrDefault()?.Equals("objectName", StringComparison.OrdinalIgnoreCase) ?? false))
            {
                request.Attributes.RemoveSelected("objectName");
            }

            foreach (var objProp in annotation.NativeProperties)
            {
                request.Attributes.AddSelected(objProp.Split(":", StringSplitOptions.None).LastOrDefault());
            }
        }
    }

    /// <summary>
    /// An objectName sort key is replaced by the single native property, or, with several entries,
    /// by their distinct last segments excluding objectName; if every entry is objectName, the
    /// order is left unchanged.
    /// </summary>
    private void HandleSorting(ReadRequest request, ObjectNameAnnotation? annotation)
    {
        if (request.QueryOptions?.Order is null || annotation is null || annotation.NativeProperties?.Length == 0)
            return;

        var hasObjectName = false;
        for (IQueryOrder? current = request.QueryOptions?.Order; current != null; current = current.ThenBy)
        {
            // The loop stops at the first match, so hasObjectName ends true only when some key in
            // the ThenBy chain is objectName.
            hasObjectName = string.Equals(current.PropertyName, "objectName", StringComparison.OrdinalIgnoreCase);
            if (hasObjectName)
            {
                break;
            }
        }

        if (!hasObjectName)
            return;

        if (annotation.NativeProperties.Length == 1)
        {
            var targetAnnotationProperty = annotation.NativeProperties.First();
            var targetProperty = targetAnnotationProperty.Split(":", StringSplitOptions.None).LastOrDefault();
            request.QueryOptions?.Order.ReplaceProperty("objectName", targetProperty, request.EntityType);
        }
        else
        {
            var targetProperties = annotation.NativeProperties
                .Select(item => item.Split(":", StringSplitOptions.None).LastOrDefault())
                .Where(item => item is not null && !item.Equals("objectName", StringComparison.OrdinalIgnoreCase))
                .Distinct().ToArray();

            if (targetProperties.Any())
            {
                request.QueryOptions?.Order.ReplaceProperties("objectName", targetProperties, request.EntityType);
            }
        }
    }

    /// <summary>
    /// Only the first native property is used: with ["displayName", "Mail:mail"], a filter on
    /// objectName becomes a filter on displayName. If that entry is objectName itself or missing,
    /// the filter is untouched.
    /// </summary>
    private void HandleFiltering(ReadRequest request, ObjectNameAnnotation? annotation)
    {
        if (request.QueryOptions?.Filter is null)
            return;

        var objPropInsteadOfObjName = annotation?.NativeProperties?.FirstOrDefault()?.Split(":", StringSplitOptions.None).LastOrDefault();
        if (objPropInsteadOfObjName is not null && objPropInsteadOfObjName != "objectName")
        {
            request.QueryOptions.Filter.ReplaceProperty("objectName", objPropInsteadOfObjName, request.EntityType);
        }
    }

    /// <summary>
    /// A null type returns null without touching the cache. Under contention
    /// ConcurrentDictionary.GetOrAdd may run the factory more than once, but only one result is
    /// stored.
    /// </summary>
    private ObjectNameAnnotation? GetNameAnnotation(IEdmEntityType? type)
    {
        if (type is null)
            return null;

        return this.nameAnnotations.GetOrAdd(type, _ =>
        {
            var generationRule = this.annotationService.GetTypeAnnotation(type, ShortTerms.ObjectNameGenerationRule)?.Get<GraphObject>(ShortTerms.ObjectNameGenerationRule, null);
            if (generationRule is not null)
            {
                var annotation = new ObjectNameAnnotation(generationRule);
                return annotation;
            }

            return null;
        });
    }
}
