/*
 * Holds the entity set states of one job run, keyed by system id, object type and optionally a
 * checkpoint name, and records the run's instance id, job id and UTC creation time.
 * AddEntitySetAsync fetches checkpoint properties first, then creates or reuses a set under the
 * lock. GetEntitySet, FindEntitySet, RemoveEntitySet and the EntitySets snapshot read or change
 * the same dictionary under that lock. Each new EntitySetState receives this object, the schema
 * and the checkpoint properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using log4net;

namespace Cyverex.ServiceManager.Backup.Cache
{
    public class SnapshotState
    {
        private readonly ILog logger = null;

        private readonly ISchema schema = null;

        private readonly ICheckpointService checkpointService = null;

        /// <summary>
        /// Guards the entities dictionary; every member that touches it takes this lock.
        /// </summary>
        private readonly object locker = new object();

        private readonly Dictionary<string, EntitySetState> entities = new Dictionary<string, EntitySetState>();

        public SnapshotState(ILog logger, ISchema schema, IJobActionContext context, ICheckpointService checkpointService)
        {
            this.logger = logger;

            // Guid.Parse throws a FormatException when a job context id is not a valid GUID
            // string.
            this.Id = Guid.Parse(context.JobContext.JobInstanceId);

            this.JobId = Guid.Parse(context.JobContext.JobId);

            this.CreationTime = DateTime.UtcNow;

            this.schema = schema;

            this.checkpointService = checkpointService;
        }

        public async Task<EntitySetState> AddEntitySetAsync(partition partition, string entityType, checkpoint checkPoint, bool changeTracking, EntitySetState mainState = null)
        {
            // Awaited before taking the lock, because C# does not allow await inside a lock block.
            // The fetch runs even when a matching set already exists.
            CheckpointProps props = await this.checkpointService.GetPropsAsync(checkPoint.id);

            lock (this.locker)
            {
                // The type falls back to the partition's entityType when entityType is null. With
                // system "S", type "user" and checkpoint name "cp", the key is "S:user:cp".
                string key = this.GetEntitySetKey(checkPoint.managedSystemId, entityType ?? partition.entityType, checkPoint?.name);

                this.entities.TryGetValue(key, out EntitySetState entitySetState);

                // An existing set is returned as is, ignoring the partition, props, changeTracking
                // and mainState passed on this call.
                if (entitySetState == null)
                {
                    entitySetState = new EntitySetState(this.schema, partition, entityType, this, checkPoint, props, changeTracking, mainState);

                    this.entities[key] = entitySetState;
                }

                return entitySetState;
            }
        }

        /// <summary>
        /// Exact lookup that returns null when the key is absent. A null checkPointName finds only
        /// sets added without a checkpoint name.
        /// </summary>
        public EntitySetState GetEntitySet(string systemId, string objectType, string checkPointName)
        {
            lock (this.locker)
            {
                string key = this.GetEntitySetKey(systemId, objectType, checkPointName);

                this.entities.TryGetValue(key, out EntitySetState entitySetState);

                return entitySetState;
            }
        }

        public bool RemoveEntitySet(EntitySetState setState)
        {
            lock (this.locker)
            {
                // Matches by the stored value, not by key; the first entry holding this instance
                // is removed.
                var match = this.entities.FirstOrDefault(a => a.Value == setState);

                if (match.Value == setState)
                {
                    return this.entities.Remove(match.Key);
                }

                return false;
            }
        }
        /// <summary>
        /// Tries the key without a checkpoint name first. Otherwise sets of the given system are
        /// sorted first (OrderByDescending on a bool puts true first). It takes the first whose
        /// Type matches objectType, else the first whose DerivedTypes contains it. A set of another
        /// system can still be returned when none of this system matches, and null is returned when
        /// nothing matches.
        /// </summary>
        public EntitySetState FindEntitySet(string systemId, string objectType)
        {
            lock (this.locker)
            {
                string key = this.GetEntitySetKey(systemId, objectType);

                if (!this.entities.TryGetValue(key, out EntitySetState entitySetState))
                {
                    var sameSystemItems = this.entities.Values.OrderByDescending(a => a.SystemId.Is(systemId));

                    entitySetState = sameSystemItems.FirstOrDefault(a => a.Type.Is(objectType)) ?? sameSystemItems.FirstOrDefault(a => a.DerivedTypes.Contains(objectType));
                }

                return entitySetState;
            }
        }
        public IEnumerable<EntitySetState> EntitySets
        {
            get
            {
                lock (this.locker)
                {
                    // Copies the values so callers can enumerate them after the lock is released
                    // while other calls change the dictionary.
                    return this.entities.Values.ToArray();
                }
            }
        }
        public Guid Id
        {
            get;
        }

        public Guid JobId
        {
            get;
        }
        public DateTime CreationTime
        {
            get;
        }

        /// <summary>
        /// Joins the parts with ":". The checkpoint name is appended whenever it is non-null, so an
        /// empty name still adds a trailing segment.
        /// </summary>
        private string GetEntitySetKey(string systemId, string type, string checkPointName = null)
        {
            var result = string.Join(":", systemId, type);

            if (checkPointName != null)
            {
                result = string.Join(":", result, checkPointName);
            }

            return result;
        }
    }
}
