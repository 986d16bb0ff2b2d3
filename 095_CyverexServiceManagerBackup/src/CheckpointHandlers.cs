/*
 * Two ILastStateHandler implementations adjust a live entity before its last state is written,
 * using the write result's live and previous entity plus the entity set's state.
 * CreationTimestampHandler fills in a missing createdDateTime from the snapshot creation time, but
 * only for entities with no previous state whose schema type declares a DateTimeOffset
 * createdDateTime. DeletionHandler works only on change-tracked sets. It detects deleted objects
 * through Active Directory or Office markers, strips the removal marker, and stamps the deletion
 * time and the previous name. On other objects it fills the defaults for the deletion properties.
 * Its PreCreateAsync turns some hard-deleted items into Intact results so they are not created.
 */
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using System.Collections.Concurrent;


namespace Cyverex.ServiceManager.Backup
{
    public class CreationTimestampHandler : ILastStateHandler
    {
        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly IEntityAdapter entityAdapter;
        /// <summary>
        /// Maps an object type name to whether its schema type has a DateTimeOffset
        /// createdDateTime, so the schema is consulted about once per type; under contention
        /// GetOrAdd may run the factory twice, which is harmless because it gives the same answer.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> creationTimeTypes;

        public CreationTimestampHandler(ILog logger, ISchema schema, 
            IEntityAdapter entityAdapter)
        {
            this.schema = schema;
            this.logger = logger;
            this.entityAdapter = entityAdapter;
            this.creationTimeTypes = new ConcurrentDictionary<string, bool>();
        }

        public Task PreCheckAsync(LastStateWriteResult result, EntitySetState entitySetState)
        {
            var liveEntity = result.Entity;

            var previousEntity = result.Previous;

            // The cached type check runs first; a timestamp is added only when there is no
            // previous entity, so an entity already written keeps whatever it had.
            if (IsTimeStampSupported(liveEntity) && IsTimeStampRequired(liveEntity, entitySetState) && previousEntity is null)
            {
                // The DateTimeOffset constructor takes its offset from the DateTime Kind: zero for
                // Utc, the local offset for Local or Unspecified.
                var createdDate = new DateTimeOffset(entitySetState.SnapshotState.CreationTime);
                liveEntity.Set("createdDateTime", createdDate, false);
            }

            return Task.CompletedTask;
        }

        private bool IsTimeStampRequired(GraphObject live, EntitySetState entitySetState)
        {
            // The property counts as wanted when every property, the default set, or
            // createdDateTime itself was selected.
            var required = entitySetState.IsAllSelected || entitySetState.IsDefaultSelected
                || entitySetState.SelectedProps.Contains("createdDateTime");

            // An existing non-null value is never overwritten, and short entities are skipped even
            // when the property was selected.
            return required && !live.IsNotNullValue("createdDateTime") && !entityAdapter.IsShortEntity(live);
        }

        private bool IsTimeStampSupported(GraphObject entity)
        {
            var type = entity.GetObjectType();
            // An entity without a type name is reported as unsupported and nothing is cached for
            // it.
            if (string.IsNullOrEmpty(type))
                return false;

            // Negative answers are cached as well, so a type whose schema lacks the property is
            // not looked up again by this handler instance.
            var isSupported = creationTimeTypes.GetOrAdd(type, _ =>
            {
                var edmType = schema.GetEntityType(type);
                if (edmType is null)
                    return false;

                var edmProp = schema.GetStructuredProperty(edmType, "createdDateTime");
                return edmProp is not null && edmProp.Type.IsDateTimeOffset();
            });

            return isSupported;
        }
    }

    public class DeletionHandler : ILastStateHandler
    {
        private readonly ILog logger;
        private readonly IEntityAdapter entityAdapter;

        public DeletionHandler(ILog logger, IEntityAdapter entityAdapter)
        {
            this.logger = logger;
            this.entityAdapter = entityAdapter;
        }

        public Task PreCheckAsync(LastStateWriteResult result, EntitySetState entitySetState)
        {
            // Without change tracking nothing happens at all, not even the defaults set in the
            // else branch.
            if (!entitySetState.ChangeTracking)
                return Task.CompletedTask;

            var liveEntity = result.Entity;
            var previousEntity = result.Previous;

            if (IsDeletedObject(liveEntity, entitySetState))
            {
                // remove deleted items
                liveEntity.Remove("@removed");
                // Expanded links are stripped only on the first run of the set.
                if (entitySetState.FirstRun)
                {
                    // only on initial sync
                    entityAdapter.RemoveExpandedLinks(liveEntity);
                }

                if (!liveEntity.IsDeletedTimeSet())
                {
                    // determine deleted time based on collect event
                    var utcNow = new DateTimeOffset(entitySetState.SnapshotState.CreationTime);
                    // A deletion time already recorded on the previous state is kept, so a
                    // re-observed deleted object does not move its deletedDateTime forward;
                    // otherwise the snapshot creation time is used.
                    var deletedDate = previousEntity?.Get("deletedDateTime") ?? utcNow;
                    liveEntity.Set("deletedDateTime", deletedDate, false);
                }

                if (liveEntity.IsDirectoryObject())
                {
                    // persist previous object name for deleted objects
                    var liveName = previousEntity?.GetObjectName();
                    // When there is no previous entity or it has no name, objectName is left
                    // unchanged.
                    if (liveName != null)
                        liveEntity.Set("objectName", liveName, false);
                }
            }
            else
            {
                // ensure default values of special props (Note: false or null do not require persistence)
                if (!liveEntity.IsValueSet("deletedDateTime"))
                    liveEntity.Set("deletedDateTime", null, true);

                // Only missing values are defaulted; a stored hardDeleted of true stays true.
                if (!liveEntity.IsValueSet("hardDeleted"))
                    liveEntity.Set("hardDeleted", false, false);
            }

            return Task.CompletedTask;
        }

        public Task PreCreateAsync(LastStateWriteResult createdItem, EntitySetState entitySetState)
        {
            var isShortEntity = entityAdapter.IsShortEntity(createdItem.Entity);

            if (createdItem.Entity.IsHardDeleted())
            {
                // Hard-deleted short entities and directory objects become Intact, so no new last
                // state is created for them; other hard-deleted items go on to be created.
                if (isShortEntity || createdItem.Entity.IsDirectoryObject())
                {
                    logger.Debug($"Excluding hard deleted item {createdItem.Entity}");
                    createdItem.Kind = LastStateUpdateKind.Intact;
                }
                else
                {
                    logger.Debug($"Creating hard deleted item {createdItem.Entity}");
                }
            }

            return Task.CompletedTask;
        }

        private bool IsDeletedObject(GraphObject liveEntity, EntitySetState entitySetState)
        {
            var hasDeletedState = false;

            if (entitySetState.IsActiveDirectory)
            {
                hasDeletedState = liveEntity.Get<bool>("isDeleted")
                    || liveEntity.Get<bool>("isRecycled")
                    || liveEntity.IsDeletedDistinguishedName();
            }

            // This check runs after the Active Directory one and replaces its result, so a set
            // flagged both ways is judged only by the @removed marker.
            if (entitySetState.IsOfficeType)
            {
                hasDeletedState = liveEntity.IsValueSet("@removed"); // v1.0
            }

            return hasDeletedState;
        }
    }
}
