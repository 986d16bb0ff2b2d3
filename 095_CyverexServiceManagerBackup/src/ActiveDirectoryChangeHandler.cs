/*
 * Splits detected changes to directory objects into audit records, grouped by the directory source
 * that last wrote each attribute or link value. Property changes go through ProcessAdChangesAsync.
 * It reads per-attribute replication metadata from the entity, or from the metadata service, and
 * groups the changed properties by originating source id into RecordPropChange entries with their
 * own timestamps and correlation ids. Forward link changes go through ProcessForwardLinkChanges.
 * It uses link value metadata from the entity-set cache, the entity or the service, and builds one
 * RecordLinkPropChange per source. When no metadata exists at all, the work falls back to the base
 * handler's default allocation.
 */
namespace Cyverex.ServiceManager.Backup
{
    using Cyverex.ServiceManager.Schema.Contracts.Constants;
    using Cyverex.ServiceManager.Backup.Models;
    using Cyverex.ServiceManager.Backup.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using System.Threading.Tasks;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
    using Cyverex.ServiceManager.Backup.Contracts.Models;
    using Cyverex.ServiceManager.Backup.Extensions;
    using Cyverex.ServiceManager.Backup.Cache;
    using Microsoft.OData.Edm;

    /// <summary>
    /// Change handler for directory objects; the logger and annotationLookup it uses come from
    /// DefaultChangeHandler.
    /// </summary>
    internal sealed class ActiveDirectoryChangeHandler
        : DefaultChangeHandler
    {
        /// <summary>
        /// Fallback source of attribute and link metadata, used only when the entity does not carry
        /// its attributeMetadata or linkAttributeMetadata collection.
        /// </summary>
        private readonly IADMetadataService metadataService;
        private readonly ISchema schema;
        /// <summary>
        /// Resolved once at construction so that IsCompoundLink can compare each property's element
        /// type against it.
        /// </summary>
        private readonly IEdmStructuredType compoundLinkType;


        public ActiveDirectoryChangeHandler(
            log4net.ILog logger,
             ISchema schema,
             IEntityAdapter entityAdapter,
             IAnnotationLookup annotationLookup,
             IADMetadataService metadataService
            )
            : base(logger, entityAdapter, annotationLookup)
        {
            this.metadataService = metadataService;
            this.schema = schema;
            this.compoundLinkType = schema.GetStructuredType("microsoft.ad.compoundLink");
        }

        /// <summary>
        /// Accepts every change kind except GeneratedLinkUpdate, and only for entities that
        /// IsDirectoryObject reports as directory objects; generated link updates are left to other
        /// handlers.
        /// </summary>
        public override Task<bool> IsResponsibleAsync(PropChangeKind changeKind, IEnumerable<string> properties, GraphObject entity, EntitySetState setState)
        {
            return Task.FromResult(changeKind != PropChangeKind.GeneratedLinkUpdate
                && entity.IsDirectoryObject());
        }

        public override async Task<IEnumerable<RecordPropChange>> ProcessModificationAsync(IEnumerable<GraphChange> changes, GraphObject entity, EntitySetState setState, string correlationId)
        {
            // The base helper picks the change type from the changes, with modified passed as the
            // default, so deletions or undeletions detected there take the deleted branches of
            // ProcessAdChangesAsync.
            objectChangeType changeType = GetObjectChangeType(changes, objectChangeType.modified);
            return await ProcessAdChangesAsync(changeType, changes, entity, setState, correlationId);
        }

        public override async Task<IEnumerable<RecordPropChange>> ProcessCreationAsync(IEnumerable<GraphChange> changes, GraphObject entity, EntitySetState setState, string correlationId)
        {
            // An empty change set yields no records, so an empty creation record is never
            // produced.
            if (!changes.Any())
                return Enumerable.Empty<RecordPropChange>();

            objectChangeType changeType = GetObjectChangeType(changes, objectChangeType.created);
            return await ProcessAdChangesAsync(changeType, changes, entity, setState, correlationId);
        }

        public override async Task<IEnumerable<RecordLinkPropChange>> ProcessLinkChangesAsync(LinkChange linkChange, IEnumerable<CorrelatedLinkChange> correlatedChanges, EntitySetState setState)
        {
            // Back links are only logged and handed to the base handler, because the per-value
            // metadata below describes forward links stored on the entity itself.
            if (linkChange.LinkInfo.IsBackLink)
            {
                logger.Debug($"Unexpected AD back link change {linkChange.LinkInfo.Property} Entity: {linkChange.Entity}");
                return await base.ProcessLinkChangesAsync(linkChange, correlatedChanges, setState);
            }
            
            IEnumerable<LinkAttrMeta> metadata = await GetLinkMetadataAsync(linkChange, setState);

            if (metadata == null || !metadata.Any())
            {
                // it's not reasonable to process AD link changes if no meta available
                return await base.ProcessLinkChangesAsync(linkChange, correlatedChanges, setState);
            }

            // From here on the metadata is non-empty, which ProcessForwardLinkChanges relies on
            // for its fallback entry.
            return ProcessForwardLinkChanges(metadata, linkChange, correlatedChanges, setState);
        }


        public override Task<IEnumerable<RecordLinkPropChange>> ProcessGeneratedLinkChangesAsync(LinkChange linkChange, EntitySetState setState)
        {
            // AD forward links should not be detected automatically
            return Task.FromResult(Enumerable.Empty<RecordLinkPropChange>());
        }

        private IEnumerable<RecordLinkPropChange> ProcessForwardLinkChanges(IEnumerable<LinkAttrMeta> metadata, LinkChange linkChange, IEnumerable<CorrelatedLinkChange> correlatedChanges, EntitySetState setState)
        {
            var changes = new List<RecordLinkPropChange>();
            // Newest metadata entry overall, used as the fallback for values and sources without
            // their own entry; the caller guarantees metadata is non-empty, so it is not null
            // here.
            LinkAttrMeta lastChange = metadata.OrderByDescending(a => a.LastChangeTime).FirstOrDefault();

            var addGroup = new Dictionary<Guid, List<GraphObject>>();
            var removeGroup = new Dictionary<Guid, List<GraphObject>>();

            // Places a link value in the list of the source whose metadata matched it, or of the
            // newest source when nothing matched, creating the list on first use.
            void Group(GraphObject value, Dictionary<Guid, List<GraphObject>> group, bool deleted)
            {
                var meta = MatchLinkAttrMetadata(metadata, value, deleted);
                if (meta == null)
                {
                    meta = lastChange;
                    logger.Debug("Unable to find " + linkChange?.LinkInfo?.Property + " link meta " 
                        + (value.Get<string>("distinguishedName") ?? value.GetId()));
                }

                if (!group.TryGetValue(meta.SourceId, out var values))
                {
                    values = new List<GraphObject>();
                    group.TryAdd(meta.SourceId, values);
                }
                values.Add(value);
            }

            if (linkChange.Added?.Any() == true)
            {
                foreach (var add in linkChange.Added)                
                    Group(add, addGroup, false);
            }

            if (linkChange.Removed?.Any() == true)
            {
                foreach (var remove in linkChange.Removed)
                    Group(remove, removeGroup, false);
            }

            // Union of sources seen in additions and removals. For example, added A from S1 and B
            // from S2 plus removed C from S1 gives {S1, S2}, so two records are produced.
            var sourceIds = addGroup.Keys.Union(removeGroup.Keys);

            // With one source the incoming correlation id is kept; with several, each source
            // record gets a fresh id so the records are not tied together.
            string correlationId = sourceIds.Count() > 1
                ? null
                : linkChange.CorrelationId;

            foreach (Guid source in sourceIds)
            {
                string correlationId2 = correlationId ?? Guid.NewGuid().ToString();
                // Newest entry for this source supplies the record's time; every key came from
                // some entry's SourceId, but the lastChange fallback still guards the lookup.
                LinkAttrMeta meta = metadata.OrderByDescending(a => a.LastChangeTime)
                    .FirstOrDefault(a => a.SourceId == source);
                if (meta == null)
                {
                    meta = lastChange;
                    logger.Debug($"Unable to find {linkChange?.LinkInfo?.Property} link meta for source {source}");
                }

                // GetLinkLastSeenTime from the base class is reached only if meta is null, which
                // the fallback above already prevents once metadata is non-empty.
                DateTime lastSeenTime = meta?.LastChangeTime ?? GetLinkLastSeenTime(setState, linkChange);

                addGroup.TryGetValue(source, out var addedValues);
                removeGroup.TryGetValue(source, out var removedValues);

                var sourceChange = new RecordLinkPropChange(
                    lastSeenTime,
                    source.ToString(),
                    correlationId2,
                    setState,
                    linkChange.Entity)
                {
                    Values = new[]
                    {
                        CreateLinkChange(
                            linkChange.LinkInfo,
                            linkChange.IsReversed,
                            addedValues,
                            removedValues)
                    }
                };
                
                // Only correlated changes whose entity's original id equals one of this source's
                // added or removed values are attached, so each back-link change follows the
                // source record that caused it.
                if (correlatedChanges?.Any() == true)
                {
                    var cps = correlatedChanges.Where(c =>
                    {
                        var backLinkId = c.Entity.GetOriginalId();
                        return addedValues?.Any(a => a.GetOriginalId() == backLinkId) == true
                            || removedValues?.Any(r => r.GetOriginalId() == backLinkId) == true;

                    }).ToArray();

                    if (cps.Any())
                    {
                        // Each attached change reuses the parent's time, source id and correlation
                        // id but keeps its own link info, direction, values and entity-set state.
                        sourceChange.CorrelatedChanges = cps.Select(c =>
                            new RecordLinkPropChange(sourceChange.ChangeTime, sourceChange.SourceId,
                                this.CreateLinkChange(
                                    c.LinkInfo,
                                    c.IsReversed,
                                    c.Added,
                                    c.Removed),
                                correlationId2,
                                c.SetState,
                                c.Entity)
                            ).ToArray();
                    }
                }

                changes.Add(sourceChange);
            }
            // Records are returned in ascending change time, so the earliest source's change comes
            // first.
            return changes.OrderBy(a => a.ChangeTime).ToArray();
        }

        /// <summary>
        /// Metadata for one property. PropName is the property the change refers to, and the other
        /// values come from the metadata entry named by MetaPropName.
        /// </summary>
        internal class AttrMeta
        {
            internal string PropName { get; set; }
            /// <summary>
            /// Differs from PropName when the entry was found through a native mapped name or
            /// borrowed from the default entry; ToString then prints both names.
            /// </summary>
            internal string MetaPropName { get; set; }
            internal Guid SourceId { get; set; }
            internal DateTime LastChangeTime { get; set; }
            internal int Version { get; set; }

            public override string ToString()
            {
                if (PropName != MetaPropName)
                    return $"{PropName} ({MetaPropName}) Time: {LastChangeTime} Source: {SourceId} Version: {Version}";

                return $"{PropName} Time: {LastChangeTime} Source: {SourceId} Version: {Version}";
            }
        }

        /// <summary>
        /// Metadata for one value of a link property, identifying the linked object by original id
        /// or by distinguished name.
        /// </summary>
        internal class LinkAttrMeta
            : AttrMeta
        {
            internal bool Deleted { get; set; }
            /// <summary>
            /// Original id of the linked object. Entries from linkAttributeMetadata get it only
            /// when their DN matches a value in the current link change; otherwise it stays null.
            /// </summary>
            internal string ValueId { get; set; }
            internal string ValueDN { get; set; }

            public override string ToString()
            {
                return $"{base.ToString()} Value: {ValueDN ?? ValueId} Deleted: {Deleted}";
            }
        }
        /// <summary>
        /// Returns one record per originating source. The record that carries the object-level
        /// change type takes the incoming correlation id, and any leftover changes are attached to
        /// the first record.
        /// </summary>
        private async Task<IEnumerable<RecordPropChange>> ProcessAdChangesAsync(
            objectChangeType changeType,
            IEnumerable<GraphChange> changes,
            GraphObject entity,
            EntitySetState setState,
            string correlationId)
        {
                       

            // Without any attribute metadata the changes cannot be split by source, so a single
            // default allocation without time or source is returned.
            IEnumerable<AttrMeta> attrMetadata = await GetMetadataAsync(entity);

            if (attrMetadata == null || !attrMetadata.Any())
            {
                // it's not reasonable to process AD property changes if no meta available
                return AllocateDefaultChanges(changeType, changes, entity, setState, null, null, correlationId);
            }

            // Newest entry with a non-empty originating source; entries with an empty source id
            // are not used as a fallback.
            var lastUpdate = attrMetadata?.OrderByDescending(a => a.LastChangeTime).FirstOrDefault(a => a.SourceId != Guid.Empty);

            // Case-insensitive lookup by attribute name; ToDictionary throws if two entries share
            // a name ignoring case.
            var attrLookup = attrMetadata.ToDictionary(
                a => a.PropName,
                a => a,
                StringComparer.OrdinalIgnoreCase);

            string objectType = entity.GetObjectType();

            AttrMeta defaultMeta = null;

            // The default entry depends on the change type. Deletions prefer isDeleted, then
            // isRecycled; creations prefer whenCreated, then objectClass; modifications always use
            // lastUpdate.
            if (changeType == objectChangeType.deleted
                || changeType == objectChangeType.undeleted)
            {
                defaultMeta = MatchAttrMetadata(attrLookup, "isDeleted", objectType)
                    ?? MatchAttrMetadata(attrLookup, "isRecycled", objectType);
            }

            else if (changeType == objectChangeType.created)
            {
                defaultMeta = MatchAttrMetadata(attrLookup, "whenCreated", objectType)
                    ?? MatchAttrMetadata(attrLookup, "objectClass", objectType);
            }

            // For example, a creation whose metadata lacks whenCreated and objectClass takes the
            // newest sourced entry instead.
            if (defaultMeta == null)
                defaultMeta = lastUpdate; // the most reliable at least
            
            Dictionary<string, AttrMeta> matched = new Dictionary<string, AttrMeta>();

            foreach (GraphChange change in changes)
            {
                // Direct name match first; MatchAttrMetadata also tries native mapped names of the
                // property.
                var attrMeta = MatchAttrMetadata(attrLookup, change.Property, objectType);

                if (attrMeta == null)
                {
                    // Compound link properties have no entry under their own name, so their time
                    // and source are taken from link value metadata.
                    if (IsCompoundLink(objectType, change.Property))
                    {
                        attrMeta = await MatchCompoundMetadataAsync(entity, setState, change);
                    }
                }

                // A change with no metadata of its own borrows the default entry but keeps its own
                // property name, so it is grouped with the default source. If lastUpdate is also
                // null, because every entry has an empty source id, defaultMeta can be null here
                // and the change stays unmatched and is recorded with the remaining changes.
                if (attrMeta == null && defaultMeta != null)
                {
                    attrMeta = new AttrMeta
                    {
                        PropName = change.Property,
                        MetaPropName = defaultMeta.PropName,
                        LastChangeTime = defaultMeta.LastChangeTime,
                        SourceId = defaultMeta.SourceId,
                        Version = defaultMeta.Version
                    };
                }

                // TryAdd keeps the first match when the same property appears in more than one
                // change.
                if (attrMeta != null)
                    matched.TryAdd(change.Property, attrMeta);
            }
            // Nothing matched, so everything goes into one record stamped with the newest sourced
            // entry's time and source.
            if (!matched.Any())
            {
                return AllocateDefaultChanges(
                    changeType,
                    changes, 
                    entity, 
                    setState, 
                    lastUpdate?.LastChangeTime,
                    lastUpdate?.SourceId.ToString(),
                    correlationId);
            }
            var changes1 = new List<RecordPropChange>();

            // Example: a creation whose whenCreated entry is from S1, with displayName from S1 and
            // description from S2, gives a created record for S1 and a modified record for S2 with
            // a new correlation id.
            if (changeType == objectChangeType.created)
            {
                // Attributes written by the same source as the default entry form the creation
                // record itself and are filtered down to their own changes.
                var creationAttrs = matched.Values.Where(a => a.SourceId == defaultMeta.SourceId).ToArray();
                if (creationAttrs.Any())
                {
                    changes1.Add(AllocateADChange(changeType, changes, entity, setState, creationAttrs, true, correlationId));
                    // Contains compares by reference, which works because matched holds one
                    // AttrMeta instance per property.
                    var rest = matched.Values.Where(a => !creationAttrs.Contains(a))
                        .GroupBy(a => a.SourceId);
                    foreach (var items in rest)
                    {
                        changes1.Add(AllocateADChange(
                            objectChangeType.modified, /* update details for creation */
                            changes, 
                            entity, 
                            setState, 
                            items, 
                            filterByMeta: true, 
                            Guid.NewGuid().ToString()));
                    }
                }
                else
                {
                    // No attribute shares the default source, so a single unfiltered record
                    // carries every change.
                    changes1.Add(AllocateADChange(changeType, changes, entity, setState, matched.Values, false, correlationId));
                }
            }
            else if (changeType == objectChangeType.modified)
            {
                var first = correlationId;
                // Only the first source group inherits the incoming correlation id; later groups,
                // or all of them when none was given, get new GUIDs.
                foreach (var grp in matched.Values.GroupBy(a => a.SourceId))
                {
                    changes1.Add(AllocateADChange(changeType, changes, entity, setState, grp, true, first ?? Guid.NewGuid().ToString()));
                    first = null;
                }
            }
            else if (changeType == objectChangeType.deleted
                    || changeType == objectChangeType.undeleted)
            {
                // Mirrors the creation branch: attributes from the deletion entry's source carry
                // the deleted or undeleted type, and the rest become modified records.
                var deletionAttrs = matched.Values.Where(a => a.SourceId == defaultMeta.SourceId).ToArray();
                if (deletionAttrs.Any())
                {
                    changes1.Add(AllocateADChange(changeType, changes, entity, setState, deletionAttrs, true, correlationId));
                    var rest = matched.Values.Where(a => !deletionAttrs.Contains(a))
                        .GroupBy(a => a.SourceId);
                    foreach (var items in rest)
                    {
                        changes1.Add(AllocateADChange(
                            objectChangeType.modified,
                            changes, 
                            entity, 
                            setState, 
                            items, 
                            filterByMeta: true, 
                            Guid.NewGuid().ToString()));
                    }
                }
                else
                {
                    changes1.Add(AllocateADChange(changeType, changes, entity, setState, matched.Values, false, correlationId));
                }
            }

            // Reached only when the change type is none of the handled kinds, since every branch
            // above adds at least one record when matched is non-empty.
            if (!changes1.Any())
            {
                return AllocateDefaultChanges(
                    changeType,
                    changes, 
                    entity, 
                    setState, 
                    lastUpdate.LastChangeTime,
                    lastUpdate.SourceId.ToString(),
                    correlationId);
            }
            // Properties already placed in some record, compared case-insensitively like the
            // metadata lookup.
            var processedChanges = changes1.SelectMany(c => c.Values).Select(c => c.Property).ToHashSet(StringComparer.OrdinalIgnoreCase);

            var rest1 = changes.Where(a => !processedChanges.Contains(a.Property));

            if (rest1.Any())
            {
                // Leftover changes, such as those with no metadata at all, are appended to the
                // first record built, which is chosen before sorting.
                changes1.First().Values = changes1.First().Values.Concat(rest1).ToArray();
            }

            // Records are ordered by change time, so the returned order may differ from the order
            // in which they were built.
            return changes1.OrderBy(a => a.ChangeTime).ToList();

        }

        /// <summary>
        /// Builds one record from the changes and metadata given; when filterByMeta is false, every
        /// change is included whatever the metadata says.
        /// </summary>
        private static RecordPropChange AllocateADChange(
            objectChangeType changeType,
            IEnumerable<GraphChange> changes, 
            GraphObject entity, 
            EntitySetState setState, 
            IEnumerable<AttrMeta> metadata, 
            bool filterByMeta,
            string correlationId)
        {
            if (filterByMeta)
            {
                // A change is kept when its property equals an entry's PropName or its
                // MetaPropName, so a change to the source attribute itself also falls into a group
                // that borrowed it.
                changes = changes.Where(cp => metadata.Any(mp => mp.PropName.Equals(cp.Property, StringComparison.OrdinalIgnoreCase)
                    || mp.MetaPropName.Equals(cp.Property, StringComparison.OrdinalIgnoreCase))).ToArray();
            }
            // Newest entry with a non-empty source sets the record's time and source; without one
            // the base default allocation is used with no time or source.
            var lastUpdate = metadata?.OrderByDescending(a => a.LastChangeTime).FirstOrDefault(a => a.SourceId != Guid.Empty);
            if (lastUpdate == null)
            {
                return AllocateDefaultChange(
                    changeType, 
                    changes, 
                    entity, 
                    setState, 
                    null,
                    null,
                    correlationId: correlationId);
            }

            return new RecordPropChange(
                        entity.GetId(),
                        lastUpdate.LastChangeTime,
                        lastUpdate.SourceId.ToString(),
                        changeType,
                        changes,
                        correlationId);
        }

        
        /// <summary>
        /// Reads per-attribute metadata, preferring the collection already loaded on the entity
        /// over a service call by original path.
        /// </summary>
        private async Task<IEnumerable<AttrMeta>> GetMetadataAsync(GraphObject entity)
        {
            var attrMetadata = entity.GetAsGraphCollection<attributeMetadata>("attributeMetadata");
            
            if (attrMetadata == null)
            {
                /* each object should have its attrMetadata attribute fetched, but just in case */
                attrMetadata = await this.metadataService.GetMetadataAsync(entity.GetOriginalPath());
            }

            // The mapping is lazy, so each enumeration by the caller creates fresh AttrMeta
            // objects; a null result becomes an empty sequence.
            return attrMetadata?.Select(a => new AttrMeta
            {
                LastChangeTime = a.lastChangeTime,
                PropName = a.name,
                MetaPropName = a.name,
                SourceId = a.originatingSourceId,
                Version = a.version
            }) ?? Enumerable.Empty<AttrMeta>();
        }

        /// <summary>
        /// Looks first in the entity-set cache, then in the entity's linkAttributeMetadata, then in
        /// the metadata service; it may return null, which the caller treats like empty.
        /// </summary>
        private async Task<IEnumerable<LinkAttrMeta>> GetLinkMetadataAsync(LinkChange linkChange, EntitySetState setState)
        {
            // Cached entries take precedence over the entity's own metadata whenever any exist for
            // this link property.
            var metadata = GetCachedLinkMetadata(linkChange.Entity, setState, linkChange.LinkInfo.Property);
            if (metadata != null && metadata.Any())
            {
                return metadata;
            }

            var attrMetadata = linkChange.Entity.GetAsGraphCollection<linkAttributeMetadata>("linkAttributeMetadata");

            if (attrMetadata == null)
            {
                /* each object should have its attrMetadata attribute fetched, but just in case */
                attrMetadata = await this.metadataService.GetLinkMetadataAsync(linkChange.Entity.GetOriginalPath());
            }

            // Version is not copied here, so these entries report 0.
            return attrMetadata?.Select(a =>
            
                new LinkAttrMeta
                {
                    Deleted = a.deleted,
                    LastChangeTime = a.lastChangeTime,
                    PropName = a.name,
                    MetaPropName = a.name,
                    SourceId = a.originatingSourceId,
                    ValueId = LookupMetaLinkValue(a.value),
                    ValueDN = a.value
                }).ToArray();

            // Resolves a metadata DN to the original id of an added or removed value with the same
            // distinguishedName, compared case-sensitively; other DNs yield null.
            string LookupMetaLinkValue(string valueDN)
            {
                if (string.IsNullOrEmpty(valueDN))
                    return null;

                var value = linkChange.Added?.FirstOrDefault(a => valueDN == a.Get<string>("distinguishedName"))
                    ?? linkChange.Removed?.FirstOrDefault(a => valueDN == a.Get<string>("distinguishedName"));

                if (value == null)
                    return null;
                    
                return value.GetOriginalId();
            }
        }

        /// <summary>
        /// Turns cached link items of this entity into metadata; without entity state, or without
        /// cached items, the result is empty.
        /// </summary>
        private IEnumerable<LinkAttrMeta> GetCachedLinkMetadata(GraphObject entity, EntitySetState setState, string linkProperty)
        {
            IEnumerable<LinkAttrMeta> metadata = Enumerable.Empty<LinkAttrMeta>();
            // first try find last meta in cache
            var entityState = setState
                .GetEntityState(entity.GetOriginalId());
            // Entities not yet tracked in the set state have no cached links.
            if (entityState == null)
            {
                return metadata;
            }

            // Only MetaCachedLinkItem entries carry time and source, so other cached link items
            // are ignored.
            var links = entityState.GetNewLinks(linkProperty)
                  ?.OfType<MetaCachedLinkItem>();

            if (links?.Any() == true)
            {
                // Guid.Parse throws FormatException if a cached SourceId is not a valid GUID.
                metadata = metadata.Concat(links.Select(
                    a => new LinkAttrMeta
                    {
                        ValueId = a.OriginalId,
                        Deleted = false,
                        LastChangeTime = a.ChangeTime,
                        PropName = linkProperty,
                        MetaPropName = linkProperty,
                        SourceId = Guid.Parse(a.SourceId)
                    })).ToArray();
            }

            // Removed links are read the same way and also get Deleted set to false.
            var removedLinks = entityState.GetRemovedLinks(linkProperty)?.OfType<MetaCachedLinkItem>();
            if (removedLinks?.Any() == true)
            {
                metadata = metadata.Concat(removedLinks.Select(
                    a => new LinkAttrMeta
                    {
                        ValueId = a.OriginalId,
                        Deleted = false,
                        LastChangeTime = a.ChangeTime,
                        PropName = linkProperty,
                        MetaPropName = linkProperty,
                        SourceId = Guid.Parse(a.SourceId)
                    })).ToArray();
            }
            return metadata;
        }

        /// <summary>
        /// Returns a new AttrMeta whose PropName is the requested name; its time, source, version
        /// and MetaPropName come from the matched entry.
        /// </summary>
        private AttrMeta MatchAttrMetadata(IDictionary<string, AttrMeta> attrMetadata, string name, string objectType)
        {
            if (attrMetadata == null)
                return null;

            // When the name has no entry, each native mapped name is tried and the newest wins.
            // Example: native names a at time 5 and b at time 9 give MetaPropName b.
            if (!attrMetadata.TryGetValue(name, out var meta) && meta == null)
            {
                // look for native mapped property
                var nativeNames = this.annotationLookup.GetNativeMappedProperties(objectType, name);
                if (nativeNames?.Any() == true)
                {
                    foreach (string nativeName in nativeNames)
                    {
                        if (attrMetadata.TryGetValue(nativeName, out var meta2) && meta2 != null)
                        {
                            if (meta == null
                                || meta2.LastChangeTime > meta.LastChangeTime)
                                meta = meta2;
                        }
                    }
                }
            }

            if (meta == null)
                return null;

            // A copy is returned, so callers can group by it without altering the lookup entries.
            return new AttrMeta
            {
                PropName = name,
                MetaPropName = meta.PropName,
                LastChangeTime = meta.LastChangeTime,
                SourceId = meta.SourceId,
                Version = meta.Version
            };
        }

        /// <summary>
        /// Finds the metadata for one link value, by original id first and then by distinguished
        /// name.
        /// </summary>
        private LinkAttrMeta MatchLinkAttrMetadata(IEnumerable<LinkAttrMeta> attrMetadata, 
            GraphObject value, 
            bool deleted)
        {
            if (attrMetadata == null)
                return null;

            var id = value.GetOriginalId();
            // Cached entries and DN-resolved entries carry ValueId, so the id match covers both.
            var meta = attrMetadata.FirstOrDefault(a => a.ValueId == id);

            if (meta == null)
            {
                // The DN comparison ignores case, unlike the DN resolution inside
                // GetLinkMetadataAsync.
                string dn = value.Get<string>("distinguishedName");
                if (!string.IsNullOrEmpty(dn))
                {
                    // if not -just use linkAttributeMetadata values
                    meta = attrMetadata.FirstOrDefault(a => dn.Equals(a.ValueDN, StringComparison.OrdinalIgnoreCase));
                }
            }

            // A mismatch between the entry's Deleted flag and the expected one is only logged; the
            // entry is still returned.
            if (meta != null && deleted != meta.Deleted)
            {
                logger.Debug("Incorrect link " + meta.PropName + " meta value " + (meta.ValueDN ?? meta.ValueId));
            }
            return meta;
        }

        /// <summary>
        /// Uses the property's element type, so a collection of compound links also counts.
        /// </summary>
        private bool IsCompoundLink(string objectType, string property)
        {
            var type = schema.GetStructuredType(objectType);
            var prop = schema.GetProperty(type, property);

            // Interface == compares references, which relies on the schema returning the same type
            // object each time.
            return prop?.Type?.Definition.AsElementType() == compoundLinkType;
        }

        /// <summary>
        /// Finds the time and source of a compound link change from the linked objects inside its
        /// old and new values.
        /// </summary>
        private async Task<AttrMeta> MatchCompoundMetadataAsync(GraphObject entity, EntitySetState setState, GraphChange change)
        {
            // Each compound value wraps the linked object under "object"; values without one are
            // skipped.
            GraphObject[] added = change.NewValues
                ?.AsGraphCollection()
                ?.Select(a => a.Get("object") as GraphObject)
                .Where(a => a != null)
                .ToArray();

            GraphObject[] removed = change.OldValues
                ?.AsGraphCollection()
                ?.Select(a => a.Get("object") as GraphObject)
                .Where(a => a != null)
                .ToArray();

            // Without any linked object there is nothing to match metadata against.
            if (added?.Any() != true && removed?.Any() != true)
            {
                return null;
            }
           
            IEnumerable<LinkAttrMeta> metadata = GetCachedLinkMetadata(entity, setState, change.Property);

            if (metadata != null 
                && metadata.Any())
            {
                // Cached entries are matched by GetId of the linked objects; added objects are
                // tried before removed ones, and the newest match wins.
                var lastChange = 
                    metadata.Where(c => added?.Any(a => c.ValueId == a.GetId()) == true)
                        .OrderByDescending(a => a.LastChangeTime).FirstOrDefault()
                    ?? metadata.Where(c => removed?.Any(a => c.ValueId == a.GetId()) == true)
                        .OrderByDescending(a => a.LastChangeTime).FirstOrDefault();
                
                if (lastChange != null)
                    return lastChange;
            }

            // Without a cache hit, link metadata from the entity or the service is searched
            // instead.
            IEnumerable<linkAttributeMetadata> attrMetadata = entity.GetAsGraphCollection<linkAttributeMetadata>("linkAttributeMetadata");

            if (attrMetadata == null)
            {
                /* each object should have its attrMetadata attribute fetched, but just in case */
                attrMetadata = await this.metadataService.GetLinkMetadataAsync(entity.GetOriginalPath());
            }

            if (attrMetadata == null
                || !attrMetadata.Any())
            {
                return null;
            }

            // Only entries for this property whose DN names one of the changed objects are
            // considered, and the newest of them is used.
            var lastLinkMeta = attrMetadata.Where(a =>
            {
                return a.name == change.Property
                    && FindLinkValue(a.value) != null;
            }).OrderByDescending(a => a.lastChangeTime).FirstOrDefault();

            if (lastLinkMeta != null)
            {
                // Version is not available here and is left at 0.
                return new AttrMeta
                {
                    LastChangeTime = lastLinkMeta.lastChangeTime,
                    MetaPropName = lastLinkMeta.name,
                    PropName = lastLinkMeta.name,
                    SourceId = lastLinkMeta.originatingSourceId
                };
            }

            return null;

            // Case-sensitive DN lookup over added objects first, then removed ones.
            GraphObject FindLinkValue(string valueDN)
            {
                if (string.IsNullOrEmpty(valueDN))
                    return null;

                return added?.FirstOrDefault(a => valueDN == a.Get<string>("distinguishedName"))
                    ?? removed?.FirstOrDefault(a => valueDN == a.Get<string>("distinguishedName"));
            }
        }
    }
}
