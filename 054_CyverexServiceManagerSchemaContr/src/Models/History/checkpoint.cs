/*
 * Tracks collection progress for one entity type on a managed system: the last and previous
 * snapshot ids and times, full sync times, a collection count, the partition and job involved, and
 * serialized link and property data. Each property wraps the inherited member store under a key
 * equal to its name. ToString builds a one-line summary from a few of these plus the inherited id
 * and managedSystemId.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.History
{
    public class checkpoint : entity
    {
        public string entityType
        {
            get { return GetMember<string>("entityType"); }
            set
            {
                SetMember(value, "entityType");
            }
        }

        [Computed]
        public string managedSystemName
        { 
            get { return GetMember<string>("managedSystemName"); }
            set
            {
                SetMember(value, "managedSystemName");
            }
        }

        /// <summary>
        /// Last and previous snapshot times form a pair, and nothing in this class moves the last
        /// values into the prev ones. Shifting them when a new snapshot arrives is up to the
        /// caller.
        /// </summary>
        public DateTime? lastSnapshotDateTime
        {
            get { return GetMember<DateTime?>("lastSnapshotDateTime"); }
            set
            {
                SetMember(value, "lastSnapshotDateTime");
            }
        }

        public DateTime? lastCompletionDateTime
        {
            get { return GetMember<DateTime?>("lastCompletionDateTime"); }
            set
            {
                SetMember(value, "lastCompletionDateTime");
            }
        }

        public DateTime? prevSnapshotDateTime
        {
            get { return GetMember<DateTime?>("prevSnapshotDateTime"); }
            set
            {
                SetMember(value, "prevSnapshotDateTime");
            }
        }

        /// <summary>
        /// partitionId is a plain long rather than a typed link to a partition object.
        /// </summary>
        public long partitionId
        {
            get { return GetMember<long>("partitionId"); }
            set
            {
                SetMember(value, "partitionId");
            }
        }

        /// <summary>
        /// lastSnapshotId is a non-nullable Guid while prevSnapshotId is nullable, so the type can
        /// express a missing previous snapshot but not a missing last one.
        /// </summary>
        public Guid lastSnapshotId
        {
            get { return GetMember<Guid>("lastSnapshotId"); }
            set
            {
                SetMember(value, "lastSnapshotId");
            }
        }

        public Guid? prevSnapshotId
        {
            get { return GetMember<Guid?>("prevSnapshotId"); }
            set
            {
                SetMember(value, "prevSnapshotId");
            }
        }

        public string lastSnapshotState
        {
            get { return GetMember<string>("lastSnapshotState"); }
            set
            {
                SetMember(value, "lastSnapshotState");
            }
        }

        /// <summary>
        /// collectionCount is a long, so a count past 2,147,483,647 still fits.
        /// </summary>
        public long collectionCount
        {
            get { return GetMember<long>("collectionCount"); }
            set
            {
                SetMember(value, "collectionCount");
            }
        }

        public DateTime? lastFullSyncDateTime
        {
            get { return GetMember<DateTime?>("lastFullSyncDateTime"); }
            set
            {
                SetMember(value, "lastFullSyncDateTime");
            }
        }

        public DateTime? prevFullSyncDateTime
        {
            get { return GetMember<DateTime?>("prevFullSyncDateTime"); }
            set
            {
                SetMember(value, "prevFullSyncDateTime");
            }
        }

        public bool auxiliary
        {
            get { return GetMember<bool>("auxiliary"); }
            set
            {
                SetMember(value, "auxiliary");
            }
        }

        public Guid? jobId
        {
            get { return GetMember<Guid?>("jobId"); }
            set
            {
                SetMember(value, "jobId");
            }
        }

        /// <summary>
        /// links and structProps are single strings. Any structure they carry is encoded by
        /// whatever writes them, and this class neither parses nor checks it.
        /// </summary>
        public string links
        {
            get { return GetMember<string>("links"); }
            set
            {
                SetMember(value, "links");
            }
        }

        public string structProps
        {
            get { return GetMember<string>("structProps"); }
            set
            {
                SetMember(value, "structProps");
            }
        }

        public string name
        {
            get { return GetMember<string>("name"); }
            set
            {
                SetMember(value, "name");
            }
        }

        /// <summary>
        /// Null nullable values print as empty text in the interpolated string, so a checkpoint
        /// with no snapshot shows nothing after its time labels. Dates are formatted with the
        /// current culture.
        /// </summary>
        public override string ToString()
        {
            return $"ID: {id} System: {managedSystemId} Type: {entityType} Last snapshot time: {lastSnapshotDateTime} Last completion: {lastCompletionDateTime}";
        }
    }
}
