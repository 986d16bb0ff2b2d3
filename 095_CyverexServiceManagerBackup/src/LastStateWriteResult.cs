/*
 * Carries the outcome of writing one entity's last state. This includes the stored entity and its
 * previous version, the kind of update, the collected property changes, the hash check, and any
 * failure. The identity properties are all read from Entity, so Entity must be set before they are
 * used. Changes are added one by one or from a comparison report, and invalid ones are dropped.
 * The deleted and undeleted flags are derived from a change to deletedDateTime. MergeEntity
 * overlays the new entity on a clone of the previous one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using static MoreLinq.Extensions.ForEachExtension;

namespace Cyverex.ServiceManager.Backup
{
    public class LastStateWriteResult
    {
        public GraphObject Entity { get; set; }
        public GraphObject Previous { get; set; }
        public LastStateUpdateKind Kind { get; set; }
        public List<GraphChange> Changes { get; set; }
        public IEnumerable<string> IgnoredChanges { get; set; }
        public HashCheckResult HashCheck { get; set; }
        public string SourceId { get; set; }
        public DateTime? ChangeTime { get; set; }
        public string OriginalId => Entity.GetOriginalId();
        public string OriginalPath => Entity.GetOriginalPath();
        public string ObjectType => Entity.GetObjectType();
        public Exception Failure { get; set; }
        public string CorrelationId { get; set; }
        /// <summary>
        /// Getting and setting both go through Entity, so setting LastStateId changes the entity's
        /// id in place.
        /// </summary>
        public string LastStateId { get => Entity.GetId(); set => Entity.SetId(value); }

        /// <summary>
        /// A deletedDateTime change with no new values means the deletion mark was cleared.
        /// IsDeleted is the same check with new values present.
        /// </summary>
        public bool IsUndeleted => Changes?.Any(change => change.NewValues == null && change.Property == "deletedDateTime") == true;

        public bool IsDeleted => Changes?.Any(change => change.NewValues != null && change.Property == "deletedDateTime") == true;

        /// <summary>
        /// Null or invalid changes are skipped, and the list is created only for the first valid
        /// one, so Changes stays null when nothing valid was added.
        /// </summary>
        public void AddChange(GraphChange change)
        {
            if (change?.IsValid != true)
                return;
            if (Changes == null)
                Changes = new List<GraphChange>();
            Changes.Add(change);
        }

        public void AddChanges(IEnumerable<GraphChange> changes)
        {
            if (changes != null && changes.Any())
                changes.ForEach(AddChange);
        }

        /// <summary>
        /// Collected changes are appended through AddChange. IgnoredChanges is replaced only when
        /// the report has ignored entries, so an empty report keeps any earlier value.
        /// </summary>
        public void SetComparisonResult(GraphCompareReport result)
        {
            if (result?.CollectedChanges?.Any() == true && result != null)
                result.CollectedChanges.ForEach(AddChange);
            if (result?.Ignored?.Any() == true)
                IgnoredChanges = result?.Ignored;
        }

        /// <summary>
        /// Previous must be set. Every property in Entity overwrites the clone's value, so for
        /// example Previous {a:1, b:2} with Entity {b:3} yields {a:1, b:3}.
        /// </summary>
        public void MergeEntity()
        {
            var mergedEntity = Previous.Clone();
            foreach (var prop in Entity)
                mergedEntity.Set(prop.Key, prop.Value);
            Entity = mergedEntity;
        }

        public override string ToString()
        {
            return $"{Kind} {Entity}";
        }
    }
}
