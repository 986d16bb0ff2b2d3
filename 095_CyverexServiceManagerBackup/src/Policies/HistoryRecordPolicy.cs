/*
 * Adjusts reads, searches and navigations on history records and adds derived values to
 * single-record responses. Before a read, PreRead adds to a non-empty selection the stored fields
 * that the PostGetAsync helpers later read. Navigation to targetObject or originatingSource is
 * answered here, and relatedHistoryRecords is answered by a separate search on the correlation id.
 * After a single-record get, the record is filled with modifiedValues, expanded target and source
 * links, a composed objectName and the display names of its modified properties. Source systems
 * are cached for ten minutes under a key built from the originating system id.
 */
using System.Diagnostics.CodeAnalysis;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Backup.Policies;

/// <summary>
/// Runs as a remote policy under the built-in history record id, and holds schema elements resolved
/// once so each request can match them by reference.
/// </summary>
internal sealed class HistoryRecordPolicy : Policy.Contracts.Policy
{
    private readonly ISchema schema;
    private readonly IEdmEntityType recordType;
    private readonly IEdmNavigationProperty targetProperty;
    private readonly IEdmNavigationProperty sourceProperty;
    private readonly IEdmNavigationProperty relatedRecordsProperty;
    private readonly IEdmProperty eventTimeProperty;
    private readonly IEdmProperty persistentIdProperty;
    private readonly IRequestService requestService;
    private readonly ICacheService cacheService;
    private readonly IAnnotationHelper annotationHelper;
    private readonly IAnnotationLookup annotationLookup;

    public HistoryRecordPolicy(ILog logger, 
                                ISchema schema, 
                                IAnnotationHelper annotationHelper, 
                                IAnnotationLookup annotationLookup,
                                IRequestService requestService,
                                ICacheService cacheService)
        : base(logger,PolicyType.Remote,BuiltinPolicyId.HistoryRecord)
    {
        // Later checks compare these with == against request properties and entity types, which is
        // reference equality on these interfaces, so they match only the instances the schema
        // returned here.
        recordType = schema.GetEntityType("cyverex.graph.historyRecord");
        targetProperty = schema.GetNavigationProperty(recordType, "targetObject");
        sourceProperty = schema.GetNavigationProperty(recordType, "originatingSource");
        relatedRecordsProperty = schema.GetNavigationProperty(recordType, "relatedHistoryRecords");
        eventTimeProperty = schema.GetStructuredProperty(recordType, "eventDateTime");
        persistentIdProperty = schema.GetStructuredProperty(recordType, "persistentId");

        this.schema = schema;
        this.requestService = requestService;
        this.cacheService = cacheService;
        this.annotationHelper = annotationHelper;
        this.annotationLookup = annotationLookup;
    }

    public override async Task PreGetAsync(GetObjectRequest request)
    {
        // For navigation requests only the two properties below are answered; any other navigation
        // returns unchanged and PreRead is not applied to it.
        if (request is GetNavigationRequest getNavigation)
        {
            if (getNavigation.Property == targetProperty)
            {
                // The entity path of the navigation is passed as the record to read, and the
                // computed target becomes the whole result.
                request.SetResult(await GetTargetAsync(getNavigation.Path.GetEntityPath()));
                request.SetHandlerId(Id);
                return;
            }

            if (getNavigation.Property == sourceProperty)
            {
                request.SetResult(await GetSourceSystemAsync(getNavigation.Path.GetEntityPath()));
                request.SetHandlerId(Id);
                return;
            }
            return;
        }

        // Plain reads of a history record have their attributes adjusted before the store runs
        // them.
        if (request.EntityType == recordType)
        {
            PreRead(request);
        }
    }

    public override async Task PreSearchAsync(SearchRequest request)
    {
        if (request.EntityType == recordType)
        {
            // relatedHistoryRecords is answered by searching for other records that share this
            // record's correlation id.
            if (request is SearchNavigationRequest searchNavigation &&
                searchNavigation?.Property == relatedRecordsProperty)
            {
                // The handler is set before the lookup, so a record with no correlation id returns
                // with this policy as handler and no result set.
                request.SetHandlerId(Id);
                // Removing the last segment of a path such as records/A/relatedHistoryRecords
                // gives records/A, which is read for its correlation id; removing one more later
                // gives the collection records to search in.
                var recordPath = request.Path.RemoveLastSegment();
                var correlationId = await requestService.GetPropertyAsync<string>(recordPath.ToString(true), nameof(historyRecord.correlationId));
                if (!string.IsNullOrEmpty(correlationId))
                {
                    // Single quotes are doubled to escape the OData string literal, so ab'c
                    // becomes 'ab''c', and the record itself is excluded by its own key.
                    var filter = $"{nameof(historyRecord.correlationId)} eq '{correlationId.Replace("'", "''")}' and {nameof(historyRecord.id)} ne '{recordPath.LastKey}'";
                    if (request.QueryOptions.Filter != null)
                    {
                        // Both filters are parenthesized so an or in the caller's filter cannot
                        // escape the and that joins them.
                        filter = $"({filter}) and ({request.QueryOptions.Filter})";
                    }
                    
                    // The caller's filter option is dropped because its text is already merged
                    // into the new filter, while other options are passed on.
                    var options = request.QueryOptions.Build().Where(a => a is not FilterOption).ToList();
                    options.Add(new FilterOption(filter));
                    var response = await requestService.SearchAsync(recordPath.RemoveLastSegment().ToString(true), null, options);

                    request.SetResult(response.Items);
                }

                return;
            }

            PreRead(request);
            // Applies only to external searches ordered by exactly one key, since a then-by key
            // already present is left alone.
            if (request.IsExternal &&
                request.QueryOptions.Order != null &&
                request.QueryOptions.Order.ThenBy == null)
            {
                var order = request.QueryOptions.Order;
                // Only an order expression that is a single-value property access is checked. Any
                // other expression shape is left as it is.
                if (order.Expression is SingleValuePropertyAccessNode accessNode && accessNode.Property == eventTimeProperty)
                {
                    // Records with the same event time are further ordered by persistentId, in the
                    // same direction as the primary key.
                    order.TryAdd(persistentIdProperty, order.Direction);
                }
            }
        }
    }

    public override async Task PostGetAsync(GetObjectRequest request)
    {
        // Only history record entity gets are completed here; searches and navigation results get
        // none of the values below.
        if (request.EntityType != recordType)
        {
            return;
        }

        if (request is GetEntityRequest entityRequest)
        {
            // These checks use the Originally forms, while PreRead tests the same attributes
            // without them.
            if (request.Attributes.IsOriginallySelected(nameof(historyRecord.modifiedValues)))
            {
                // Runs first because it may remove the raw added and removed fields from the
                // record that the later steps share.
                GetModifiedValues(entityRequest);
            }

            var record = entityRequest.GetResponse().Item;
            if (request.Attributes.IsOriginallyExpanded(nameof(historyRecord.targetObject)))
            {
                GetExpandedTarget(record);
            }

            if (request.Attributes.IsOriginallyExpanded(nameof(historyRecord.originatingSource)))
            {
                await GetExpandedSourceAsync(record);
            }

            if (request.Attributes.IsOriginallySelectedOrDefault(nameof(historyRecord.objectName)))
            {
                SetName(record);
            }

            if (request.Attributes.IsOriginallySelectedOrDefault("modifiedPropertyNames"))
            {
                SetPropertyNames(record);
            }
        }
    }

    /// <summary>
    /// Widens the selection before the store reads, so the helpers called from PostGetAsync find
    /// the stored fields they read.
    /// </summary>
    private void PreRead(ReadRequest request)
    {
        // Building modifiedValues reads added and removed fields whose names depend on the
        // record's own modified properties, so no fixed field list can be added; the selection is
        // cleared instead.
        if (request.Attributes.IsSelected(nameof(historyRecord.modifiedValues)))
        {
            request.Attributes.ClearSelection();
        }

        // These four fields are exactly what GetExpandedTarget needs to build a link. Like the
        // groups below, they are added only when something is already selected.
        if (request.Attributes.IsExpanded(nameof(historyRecord.targetObject)) && request.Attributes.IsAnySelected)
        {
            request.Attributes.AddSelected(nameof(historyRecord.targetObjectName));
            request.Attributes.AddSelected(nameof(historyRecord.nestedType));
            request.Attributes.AddSelected(nameof(historyRecord.originalObjectPath));
            request.Attributes.AddSelected(nameof(historyRecord.originalId));
        }

        if (request.Attributes.IsExpanded(nameof(historyRecord.originatingSource)) && request.Attributes.IsAnySelected)
        {
            // GetExpandedSourceAsync reads these two ids to find the originating system.
            request.Attributes.AddSelected(nameof(historyRecord.managedSystemId));
            request.Attributes.AddSelected(nameof(historyRecord.originatingSystemId));
        }

        if (request.Attributes.IsSelectedOrDefault(nameof(historyRecord.objectName)) && request.Attributes.Selected.Any())
        {
            // These match the fields SetName reads to compose the display name.
            request.Attributes.AddSelected(nameof(historyRecord.targetObjectName));
            request.Attributes.AddSelected(nameof(historyRecord.nestedDisplayType));
            request.Attributes.AddSelected(nameof(historyRecord.changeType));
            request.Attributes.AddSelected(nameof(historyRecord.createdDateTime));
        }

        if (request.Attributes.IsSelectedOrDefault("modifiedPropertyNames") && request.Attributes.Selected.Any())
        {
            // SetPropertyNames reads the modified property list and nested type.
            request.Attributes.AddSelected(nameof(historyRecord.modifiedProperties));
            request.Attributes.AddSelected(nameof(historyRecord.nestedType));
        }
    }

    /// <summary>
    /// For each modified property it reads the added and removed values stored under names from
    /// HistoryRecordProps and turns them into a modifiedProperty entry. The entries are then stored
    /// as an array in modifiedValues.
    /// </summary>
    private void GetModifiedValues(GetObjectRequest entityRequest)
    {
        // An empty array of objects or an empty object counts as no value; null and any other
        // value do not count as empty here.
        bool IsEmptyValue(object? value)
        {
            if (value is IEnumerable<GraphObject> valueArray && !valueArray.Any())
            {
                return true;
            }

            return value is GraphObject valueObject && valueObject.IsEmpty();
        }

        var record = entityRequest.GetResponse().Item;
        var modifiedProps = record.GetModifiedProps();
        var nestedType = record.GetNestedType();
        // The nested type names the entity type whose property types and display names describe
        // the values.
        var entityType = schema.GetEntityType(nestedType);

        var list = new List<modifiedProperty>();
        foreach (var prop in modifiedProps)
        {
            var addedPropName = HistoryRecordProps.MakeAdded(prop);
            var removedPropName = HistoryRecordProps.MakeRemoved(prop);

            var added = record.Get(addedPropName);
            var removed = record.Get(removedPropName);

            if (IsEmptyValue(added))
            {
                added = null;
            }
            if (IsEmptyValue(removed))
            {
                removed = null;
            }

            // A property whose added and removed values are both missing or empty is logged and
            // left out of the list.
            if (added == null && removed == null)
            {
                logger.Warn($"Changed property {prop} doesn't have values");
                continue;
            }
            // A property unknown to the schema gives a null type, so no OData type is set on its
            // values.
            var propType = schema.GetProperty(entityType, prop)?.Type;

            var item = new modifiedProperty
            {
                name = prop,
                displayName = annotationHelper.GetDisplayName(nestedType, prop) ?? DisplayNameHelper.Beautify(prop),
                added = added,
                removed = removed,
            };
            list.Add(item);

            var propTypeName = propType?.FullName();
            // Tags the value with its schema type name and removes the raw field from the record
            // unless the caller selected it, so it is not also returned beside modifiedValues.
            void PrepareResponse(string nestedValuePropName, string recordProperty)
            {
                if (propTypeName != null)
                {
                    item.SetOdataType(nestedValuePropName, propTypeName);
                }
                if (!entityRequest.Attributes.IsOriginallySelected(recordProperty))
                {
                    record.Remove(recordProperty);
                }
            }

            if (added != null)
            {
                PrepareResponse("added", addedPropName);
            }
            if (removed != null)
            {
                PrepareResponse("removed", removedPropName);
            }
        }

        record.Set(nameof(historyRecord.modifiedValues), list.ToArray(), false);
    }

    /// <summary>
    /// Builds the target link from the record's own fields only when all four are non-empty;
    /// otherwise targetObject is left as the store returned it.
    /// </summary>
    private void GetExpandedTarget(GraphObject record)
    {
        var originalId = record.GetOriginalId();
        var targetName = record.GetTargetObjectName();
        var originalPath = record.GetOriginalPath();
        var nestedType = record.GetNestedType();
        if (!string.IsNullOrEmpty(targetName) && !string.IsNullOrEmpty(originalPath) && !string.IsNullOrEmpty(nestedType) && !string.IsNullOrEmpty(originalId))
        {
            var link = new GraphObject();
            link.SetObjectName(targetName);
            link.SetObjectType(nestedType);
            link.SetObjectPath(originalPath);
            link.SetId(originalId);

            record.Set(nameof(historyRecord.targetObject), link, false);
        }
    }

    /// <summary>
    /// With no managed system id nothing changes; otherwise originatingSource is set even when the
    /// lookup gives null.
    /// </summary>
    private async Task GetExpandedSourceAsync(GraphObject record)
    {
        var systemId = record.GetManagedSystemId();
        var originatingSystemId = record.Get<string>(nameof(historyRecord.originatingSystemId));
        if (!string.IsNullOrEmpty(systemId))
        {
            var system = await TryGetSourceSystemAsync(systemId, originatingSystemId);
            record.Set(nameof(historyRecord.originatingSource), system, false);
        }
    }

    /// <summary>
    /// Used when the target cannot be read, giving a link with only a name and an empty path.
    /// </summary>
    private GraphObject CreateEmptyObjectLink(string name)
    {
        var link = new GraphObject();
        link.Set(nameof(historyRecord.objectName), name, false);
        link.SetObjectPath(string.Empty);

        return link;
    }

    /// <summary>
    /// Reads only the fields needed for the fallbacks below, and throws NotFoundException when the
    /// record itself is missing.
    /// </summary>
    private async Task<GraphObject> GetTargetAsync(IRequestPath recordPath)
    {
        var record = await requestService.TryGetAsync(recordPath.ToString(true),
                                                        new[] {
                                                            nameof(historyRecord.originalObjectPath),
                                                            nameof(historyRecord.targetObjectName),
                                                        });
        if (record == null)
        {
            throw new NotFoundException();
        }

        // Tries the object at the original path, then the record's lastState child; a failure in
        // either is logged and falls through to the name-only link.
        try
        {
            GraphObject target = null;
            var targetPath = record.GetOriginalPath();
            if (!string.IsNullOrEmpty(targetPath))
            {
                target = await requestService.TryGetAsync(targetPath);
            }

            if (target != null)
            {
                return target;
            }

            target = await requestService.TryGetAsync(GraphPath.Build(recordPath.ToString(true), "lastState"));
            if (target != null)
            {
                return target;
            }
        }
        catch (Exception e)
        {
            logger.Warn($"Failed to get a target object. Record: {recordPath}", e);
        }

        // Without a target name there is nothing to show, so the navigation reports not found.
        var name = record.Get(nameof(historyRecord.targetObjectName), string.Empty);
        if (string.IsNullOrEmpty(name))
        {
            throw new NotFoundException();
        }

        return CreateEmptyObjectLink(name);
    }

    /// <summary>
    /// Any failure reading the record or its source is logged and reported as not found, the same
    /// as a record with no source.
    /// </summary>
    private async Task<GraphObject> GetSourceSystemAsync(IRequestPath recordPath)
    {
        GraphObject source = null;

        try
        {
            var record = await requestService.GetAsync(recordPath.ToString(true), new[] { nameof(historyRecord.managedSystemId), nameof(historyRecord.originatingSystemId) });

            source = await TryGetSourceSystemAsync(record.GetManagedSystemId(), record.Get<string>(nameof(historyRecord.originatingSystemId)));
        }
        catch (Exception e)
        {
            logger.Warn($"Failed to get a source  system object. Record: {recordPath}", e);
        }

        if (source == null)
        {
            throw new NotFoundException();
        }

        return source;
    }

    /// <summary>
    /// Returns null, not an exception, when the originating id is empty or any step fails. systemId
    /// may be null when called from GetSourceSystemAsync.
    /// </summary>
    private async Task<GraphObject> TryGetSourceSystemAsync(string? systemId, string originatingSystemId)
    {
        try
        {
            if (string.IsNullOrEmpty(originatingSystemId))
            {
                return null;
            }

            var key = "dc_" + originatingSystemId;

            // The factory searches the controllers under the managed system and matches the
            // originating id against their invocationId attribute; a failure inside it is logged
            // and yields null.
            return await cacheService.GetOrAddAbsoluteAsync(key,
                                                            async () =>
                                                            {
                                                                try
                                                                {
                                                                    var collection = await requestService.SearchAllAsync(GraphPath.Build(GraphPath.Domains, systemId, "controllers"));
                                                                    return collection.FindById(originatingSystemId, ActiveDirectory.Contracts.Constants.AdAttributeNames.invocationId);
                                                                }
                                                                catch (Exception e)
                                                                {
                                                                    logger.Warn($"Failed to get a source DC. System Id: {systemId} OriginatingSystemId: {originatingSystemId}", e);
                                                                }

                                                                return null;
                                                            },
                                                            TimeSpan.FromMinutes(10));
        }
        catch (Exception e)
        {
            logger.Warn($"Failed to get a source system object. System Id: {systemId} OriginatingSystemId: {originatingSystemId}", e);
        }

        return null;
    }

    /// <summary>
    /// Composes a display name from the stored fields. For example, targetObjectName Sales,
    /// nestedDisplayType Group and changeType created give Sales (Group) Created | followed by the
    /// formatted date.
    /// </summary>
    private void SetName(GraphObject? entity)
    {
        if (entity == null)
        {
            return;
        }
        var name = entity.Get<string>(nameof(historyRecord.targetObjectName));
        if (string.IsNullOrEmpty(name))
        {
            // Without a target name the other parts are skipped and the record id is used.
            name = $"History Record ({entity.GetId()})";
        }
        else
        {
            var type = entity.Get<string>(nameof(historyRecord.nestedDisplayType));
            if (!string.IsNullOrEmpty(type))
            {
                name = $"{name} ({type})";
            }

            var change = entity.Get<objectChangeType>(nameof(historyRecord.changeType));
            // A modified change adds no suffix; other change types append their pascalized name.
            if (change != objectChangeType.modified)
            {
                name = $"{name} {change.ToString().Pascalize()}";
            }

            var date = entity.Get(nameof(historyRecord.createdDateTime));
            // The date is appended only when the stored value is a DateTimeOffset.
            if (date is DateTimeOffset offset)
            {
                name = $"{name} | {offset.FormatWithTimeZone()}";
            }
        }

        entity.Set(nameof(historyRecord.objectName), name, false);
    }

    /// <summary>
    /// Replaces the raw modified property names with display names, dropping the ones
    /// IsHiddenProperty excludes; an empty or missing list leaves the record unchanged.
    /// </summary>
    private void SetPropertyNames(GraphObject entity)
    {
        if (entity == null)
        {
            return;
        }

        var rawNames = entity.GetModifiedProps();
        if (rawNames == null || !rawNames.Any())
        {
            return;
        }

        var type = entity.GetNestedType();
        var edmType = schema.GetStructuredType(entity.GetNestedType());
        var names = rawNames.Where(rn => !IsHiddenProperty(edmType, rn, rawNames)) //exclude system fields
                            .Select(rn => annotationHelper.GetDisplayName(type, rn) ?? DisplayNameHelper.Beautify(rn))
                            .ToArray();

        entity.Set("modifiedPropertyNames", names, false);
        
    }

    /// <summary>
    /// A property is hidden when annotated hidden, or when it is hidden when virtualized and
    /// another modified property maps natively to it. For example, with A and B both modified, B
    /// hidden when virtualized and A mapping to B, only A is listed.
    /// </summary>
    private bool IsHiddenProperty(IEdmStructuredType? nestedType, string propertyName, IEnumerable<string>? modifiedProps)
    {
        if (annotationLookup.IsHidden(nestedType, propertyName)) //is it visible in all views and services?
        {
            return true;
        }
        // With no other modified properties there is nothing that could map to this one.
        if (modifiedProps == null || !modifiedProps.Any())
        {
            return false;
        }
        if (annotationLookup.IsHiddenWhenVirtualized(nestedType, propertyName)) //is it visible in all directory views and services?
        {
            var nestedTypeName = nestedType.FullTypeName();
            foreach (var otherProp in modifiedProps.Where(m => !m.Is(propertyName))) //any other mapped property is visible when changed?
            {
                var mappedProps = annotationLookup.GetNativeMappedProperties(nestedTypeName, otherProp);
                if (mappedProps != null && mappedProps.Any())
                {
                    if (mappedProps.Any(m => m.Is(propertyName)) && modifiedProps.Any(a => a.Is(otherProp)))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }
}
