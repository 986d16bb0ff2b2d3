/*
 * Provides the fallback handling that turns property and link changes of an entity into backup
 * change records, plus helpers that derived handlers reuse. Property changes become a single
 * record whose type comes from GetObjectChangeType. That record's time is the set state's last
 * seen time unless a time is given. A link change is turned into a GraphChange keyed by the link's
 * property or reversed property, with link records made by the entity adapter, and is wrapped
 * together with any correlated changes. When working out a link's time, reconciliation of forward
 * links may use the previous full sync date instead of the last seen time.
 */
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Backup
{
    internal class DefaultChangeHandler : IChangeHandler
    {
        protected readonly log4net.ILog logger;
        protected readonly Schema.Contracts.IAnnotationLookup annotationLookup;
        /// <summary>
        /// Creates the link records stored as the new and old values of link changes.
        /// </summary>
        protected readonly Contracts.IEntityAdapter entityAdapter;

        public DefaultChangeHandler(log4net.ILog logger, Contracts.IEntityAdapter entityAdapter, Schema.Contracts.IAnnotationLookup annotationLookup)
        {
            this.logger = logger;
            this.annotationLookup = annotationLookup;
            this.entityAdapter = entityAdapter;
        }

        /// <summary>
        /// Returns true for any input.
        /// </summary>
        public virtual System.Threading.Tasks.Task<bool> IsResponsibleAsync(Models.PropChangeKind changeKind, System.Collections.Generic.IEnumerable<string> properties, Schema.Contracts.Models.GraphObject entity, Cache.EntitySetState setState)
        {
            return System.Threading.Tasks.Task.FromResult(true);
        }

        public virtual System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<Models.RecordPropChange>> ProcessModificationAsync(System.Collections.Generic.IEnumerable<Contracts.Models.GraphChange> changes, Schema.Contracts.Models.GraphObject entity, Cache.EntitySetState setState, string correlationId)
        {
            // Unlike creation, there is no empty check here, so an empty change list still yields
            // one record.
            return System.Threading.Tasks.Task.FromResult(AllocateDefaultChanges(GetObjectChangeType(changes, Schema.Contracts.Models.objectChangeType.modified), changes, entity, setState, default, default, correlationId));
        }

        public virtual System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<Models.RecordPropChange>> ProcessCreationAsync(System.Collections.Generic.IEnumerable<Contracts.Models.GraphChange> changes, Schema.Contracts.Models.GraphObject entity, Cache.EntitySetState setState, string correlationId)
        {
            if (System.Linq.Enumerable.Any(changes) == false)
            {
                return System.Threading.Tasks.Task.FromResult(System.Linq.Enumerable.Empty<Models.RecordPropChange>());
            }

            return System.Threading.Tasks.Task.FromResult(AllocateDefaultChanges(GetObjectChangeType(changes, Schema.Contracts.Models.objectChangeType.created), changes, entity, setState, default, default, correlationId));
        }

        public virtual System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<Models.RecordLinkPropChange>> ProcessLinkChangesAsync(Models.LinkChange linkChange, System.Collections.Generic.IEnumerable<Models.CorrelatedLinkChange> correlatedChanges, Cache.EntitySetState setState)
        {
            // The correlated changes end up inside the one returned record, not as separate items
            // in the sequence.
            return System.Threading.Tasks.Task.FromResult((System.Collections.Generic.IEnumerable<Models.RecordLinkPropChange>)new[] { ProcessDefaultLinkChange(linkChange, correlatedChanges, setState) });
        }

        public virtual System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<Models.RecordLinkPropChange>> ProcessGeneratedLinkChangesAsync(Models.LinkChange linkChange, Cache.EntitySetState setState)
        {
            // Generated link changes have no correlated changes, so the result holds just the
            // record for the change itself.
            return System.Threading.Tasks.Task.FromResult((System.Collections.Generic.IEnumerable<Models.RecordLinkPropChange>)new[] { ProcessDefaultLinkChange(linkChange, default, setState) });
        }

        private Models.RecordLinkPropChange ProcessDefaultLinkChange(Models.LinkChange linkChange, System.Collections.Generic.IEnumerable<Models.CorrelatedLinkChange> correlatedChanges, Cache.EntitySetState setState)
        {
            // A change time carried by the link change wins; otherwise the time is derived from
            // the set state by GetLinkLastSeenTime.
            var lastSeenTime = linkChange?.ChangeTime ?? GetLinkLastSeenTime(setState, linkChange);

            var change = CreateLinkChange(linkChange);

            var result = new Models.RecordLinkPropChange(lastSeenTime, linkChange.SourceId, change, linkChange.CorrelationId, setState, linkChange.Entity);

            // Each correlated change is converted the same way as the main one, but with its own
            // set state, source id, correlation id and entity.
            if (correlatedChanges != default && correlatedChanges.Any())
            {
                result.CorrelatedChanges = correlatedChanges
                     .Select(c =>
                     {
                         var lastSeenTime = c.ChangeTime ?? GetLinkLastSeenTime(c.SetState, c);
                         var change = CreateLinkChange(c);
                         return new Models.RecordLinkPropChange(lastSeenTime, c.SourceId, change, c.CorrelationId, c.SetState, c.Entity);
                     })
                     .ToArray();
            }

            return result;
        }

        /// <summary>
        /// Uses the link info, direction, and added and removed items carried by the link change.
        /// </summary>
        protected Contracts.Models.GraphChange CreateLinkChange(Models.LinkChange linkChange)
        {
            return CreateLinkChange(linkChange.LinkInfo, linkChange.IsReversed, linkChange.Added, linkChange.Removed);
        }

        /// <summary>
        /// Builds a property change for one link property, with added items as new values and
        /// removed items as old values.
        /// </summary>
        protected Contracts.Models.GraphChange CreateLinkChange(Schema.Contracts.LinkPropInfo linkInfo, bool reversedLink, System.Collections.Generic.IEnumerable<Schema.Contracts.Models.GraphObject> added, System.Collections.Generic.IEnumerable<Schema.Contracts.Models.GraphObject> removed)
        {
            // A link seen from its other end has its own property name and cardinality, so both
            // come from the reversed fields when reversedLink is set.
            var multiValued = reversedLink ? linkInfo.ReversedMultiValued : linkInfo.MultiValued;
            var result = new Contracts.Models.GraphChange
            {
                Property = reversedLink ? linkInfo.ReversedProperty : linkInfo.Property
            };

            // A single-valued link keeps only the first added item as a plain record, while a
            // multi-valued one gets an array; null or empty input leaves NewValues unset.
            if (added != default && added.Any())
            {
                result.NewValues = multiValued == false ? entityAdapter.CreateLinkRecord(added.First()) : added.Select(item => entityAdapter.CreateLinkRecord(item)).ToArray();
            }

            // Same rule for removed items: only the first one is kept when single-valued, and null
            // or empty input leaves OldValues unset.
            if (removed != default && removed.Any())
            {
                result.OldValues = multiValued == false ? entityAdapter.CreateLinkRecord(removed.First()) : removed.Select(item => entityAdapter.CreateLinkRecord(item)).ToArray();
            }

            return result;
        }

        /// <summary>
        /// Wraps the one record from AllocateDefaultChange in an array, so every given change ends
        /// up in that single record.
        /// </summary>
        protected static System.Collections.Generic.IEnumerable<Models.RecordPropChange> AllocateDefaultChanges(Schema.Contracts.Models.objectChangeType changeType, System.Collections.Generic.IEnumerable<Contracts.Models.GraphChange> changes, Schema.Contracts.Models.GraphObject entity, Cache.EntitySetState setState, System.DateTime? changeTime, string sourceId, string correlationId)
        {
            return new[] { AllocateDefaultChange(changeType, changes, entity, setState, changeTime, sourceId, correlationId) };
        }

        protected static Models.RecordPropChange AllocateDefaultChange(Schema.Contracts.Models.objectChangeType changeType, System.Collections.Generic.IEnumerable<Contracts.Models.GraphChange> changes, Schema.Contracts.Models.GraphObject entity, Cache.EntitySetState setState, System.DateTime? changeTime, string sourceId, string correlationId)
        {

            // The record time is the given change time, or the set state's last seen time when
            // none is given.
            return new Models.RecordPropChange(entity.GetId(), changeTime ?? setState.GetLastSeenTime(), sourceId, changeType, changes, correlationId);
        }

        /// <summary>
        /// Returns defaultType unless a property named exactly deletedDateTime changed. Example:
        /// with defaultType modified and a deletedDateTime change whose NewValues is null, the
        /// result is undeleted.
        /// </summary>
        protected static Schema.Contracts.Models.objectChangeType GetObjectChangeType(System.Collections.Generic.IEnumerable<Contracts.Models.GraphChange> changes, Schema.Contracts.Models.objectChangeType defaultType)
        {
            var type = defaultType;

            // Check the deleted state first...
            var deletedPropChange = changes.FirstOrDefault(item => item.Property == "deletedDateTime");
            if (deletedPropChange is not null)
            {
                // A new value means the deletion date was set, so the object counts as deleted; a
                // null new value means it was cleared, so it counts as undeleted.
                type = deletedPropChange.NewValues != default ? Schema.Contracts.Models.objectChangeType.deleted : Schema.Contracts.Models.objectChangeType.undeleted;
            }

            return type;
        }

        /// <summary>
        /// Only reconciliation of forward links can swap the last seen time for the previous full
        /// sync date; every other case uses the last seen time.
        /// </summary>
        protected static System.DateTime GetLinkLastSeenTime(Cache.EntitySetState setState, Models.LinkChange linkChange)
        {
            System.DateTime? lastSeenTime = default;

            // The object types of both removed and added items are gathered, so each linked entity
            // set is looked up in the snapshot.
            if (setState.IsReconciliation && linkChange.IsReversed == false)
            {
                var changeEntityTypes = System.Linq.Enumerable.Empty<string>();

                if (linkChange.Removed != default)
                {
                    changeEntityTypes = changeEntityTypes.Concat(linkChange.Removed.Select(l => l.GetObjectType()));
                }

                if (linkChange.Added != default)
                {
                    changeEntityTypes = changeEntityTypes.Concat(linkChange.Added.Select(l => l.GetObjectType()));
                }

                // Check we don't have the choice... If we don't then we use the full sync date. For example, if we receive a license removal we
                // don't know how it was removed, by disabling plan, by AD sync itself, etc. So we use the full sync date as a safe measure...
                var allFoundInSnapshot = changeEntityTypes.Distinct().Select(t => setState.SnapshotState.FindEntitySet(setState.SystemId, t)).Distinct().All(ls => ls?.CheckPoint == null || ls.CheckPoint.auxiliary == true);

                // This holds when every distinct linked type has no entity set in the snapshot,
                // has no checkpoint, or has an auxiliary checkpoint; with no added or removed
                // items the check is vacuously true.
                if (allFoundInSnapshot)
                {
                    lastSeenTime = setState.CheckPoint.prevFullSyncDateTime;
                }
            }

            // When no full sync date was picked, the set state's last seen time is used.
            return lastSeenTime ?? setState.GetLastSeenTime();
        }
    }
}
