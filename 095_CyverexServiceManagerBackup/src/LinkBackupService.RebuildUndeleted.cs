/*
 * Rebuilds the link records of an object that has come back from deletion, and writes the newest
 * states of linked objects into their own sets. RebuildLinksOfUndeletedObjectAsync holds a named
 * lock for the object's original path. It merges the caller's link names with those known from
 * entity history, then fetches the live linked objects for each link and groups them by type. For
 * each group whose set resolves, it may record reversed links pointing back at the undeleted
 * object, and it then saves the forward links through SaveLinksAsync. ReadNewestLinksAsync picks a
 * full save for contained links and an ensure-created write otherwise, and returns the entities
 * whose write did not fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public partial class LinkBackupService : ILinkBackupService
    {
        public async Task RebuildLinksOfUndeletedObjectAsync(
            Cyverex.ServiceManager.Backup.Contracts.IBackupCounters counters,
            Cyverex.ServiceManager.Jobs.Contracts.IJobActionContext context,
            Cyverex.ServiceManager.Backup.Cache.EntitySetState setState,
            LastStateWriteResult undeletion,
            IEnumerable<string> links)
        {
            string rebuildLockName;
            INamedLock rebuildLock;
            IEnumerable<Reference> selfReferences;
            EntityHistoryInfo entityHistory;
            string objectType;
            // The lock name comes from OriginalPath, so rebuilds for the same undeleted object run
            // one at a time. The using block disposes the lock on every exit, including the early
            // return below.
            rebuildLockName = $"rebuild_{undeletion.OriginalPath}";
            rebuildLock = await this.rebuildLocker.LockAsync(rebuildLockName);
            using (rebuildLock)
            {
                objectType = undeletion.Entity.GetObjectType();
                // Without an object type neither entity history nor link info can be looked up, so
                // nothing is rebuilt.
                if (objectType.IsEmpty())
                {
                    return;
                }
                entityHistory = await this.historyService.GetEntityInfoAsync(objectType);
                if (entityHistory != null && entityHistory.Links?.Any() == true)
                {
                    // Example: caller links [a, b] and history links [b, c] give [a, b, c].
                    // ToArray makes the merged list concrete, so logging and the loop below share
                    // one evaluation.
                    links = links.Concat(entityHistory.Links).Distinct().ToArray();
                }
                this.logger.Info($"Undeleted object links rebuild. Entity: {undeletion.Entity} Links: {string.Join(", ", links)}");
                // These are the back references of the parent's table. A linked set counts as
                // self-referencing when its table equals a reference's Colocated and its partition
                // name equals that reference's first partition key value.
                selfReferences = this.linkService.GetBackReferences(setState.Partition.tableName);
                foreach (string linkProp in links)
                {
                    Cyverex.ServiceManager.Schema.Contracts.LinkPropInfo linkPropInfo = this.linkLookupService.GetLinkInfo(objectType, linkProp);
                    if ((object)linkPropInfo == null)
                    {
                        // A link property that the lookup does not know for this object type is
                        // skipped entirely.
                        continue;
                    }
                    List<GraphObject> linkedObjects = await this.GetLiveLinksAsync(undeletion.Entity, linkProp);
                    // A null result skips the link, including its SaveLinksAsync call. An empty
                    // list still reaches the save, with no entities.
                    if (linkedObjects == null)
                    {
                        continue;
                    }
                    List<GraphObject> linkedEntities = new List<GraphObject>();
                    foreach (IGrouping<string, GraphObject> typeGroup in linkedObjects.GroupBy(item => item.GetObjectType()))
                    {
                        // Groups whose set cannot be resolved are left out of linkedEntities, so
                        // the forward save never includes them.
                        EntitySetState entitySetState = await this.GetLinkedEntitySetAsync(setState, typeGroup.Key, false);
                        if (entitySetState == null)
                        {
                            continue;
                        }
                        linkedEntities.AddRange(typeGroup);
                        if (linkPropInfo.ReversedProperty != null)
                        {
                            // Reversed links are written only when the group's type is among
                            // LinkedTypes and its partition matches a self reference.
                            if (linkPropInfo.LinkedTypes.Any(x => string.Equals(x, typeGroup.Key)))
                            {
                                if (selfReferences.Any(item => string.Equals(entitySetState.Partition.tableName, item.Colocated) && string.Equals(entitySetState.Partition.name, item.PartitionKeys?.Values?.FirstOrDefault()?.Value)))
                                {
                                    // The stored states are read by original id because
                                    // CreateLinksAsync is called with the ids of those stored
                                    // objects.
                                    IEnumerable<GraphObject> reversedLinkedObjects = await this.ReadLastStatesByOriginalIdAsync(entitySetState.Partition.name, from item in typeGroup
                                                                                                                                                               select item.GetOriginalId(), typeGroup.Key);
                                    this.logger.Info($"Undeleted object reversed link {linkPropInfo.ReversedProperty} Count: {reversedLinkedObjects.Count()}");
                                    foreach (GraphObject reversed in reversedLinkedObjects)
                                    {
                                        // The link runs from the stored object back to the
                                        // undeleted object's last state id. An empty result means
                                        // no link was created, so no change is recorded for that
                                        // object.
                                        if (!(await this.CreateLinksAsync(entitySetState, reversed.GetId(), setState, new string[] {
                undeletion.LastStateId
            }, linkPropInfo.ReversedProperty)).Any())
                                        {
                                            continue;
                                        }
                                        // Correlation, source and change time are copied from the
                                        // undeletion, so each reversed entry carries the same
                                        // event details as the undeletion.
                                        LinkChange linkChange = new LinkChange();
                                        linkChange.Entity = reversed;
                                        linkChange.LinkInfo = linkPropInfo;
                                        linkChange.IsReversed = true;
                                        linkChange.Added = new GraphObject[] {
                undeletion.Entity
            };
                                        linkChange.CorrelationId = undeletion.CorrelationId;
                                        linkChange.SourceId = undeletion.SourceId;
                                        linkChange.ChangeTime = undeletion.ChangeTime;
                                        LinkChange change = linkChange;
                                        await this.recordsCollector.AddLinkChangeAsync(change, entitySetState, historyRecordKind.regular, counters);
                                    }
                                }
                            }
                        }
                    }
                    // Forward links are saved once per link property, after all type groups have
                    // added their objects.
                    await this.SaveLinksAsync(context, undeletion.Entity, setState, linkedEntities, linkProp, counters, undeletion.CorrelationId, historyRecordKind.regular, undeletion.SourceId, undeletion.ChangeTime);
                }
            }
        }

        /// <summary>
        /// Writes linked objects into the set for objectType, resolved here with the flag set to
        /// true. It returns a deferred sequence of the written entities.
        /// </summary>
        private async Task<IEnumerable<GraphObject>> ReadNewestLinksAsync(
            Cyverex.ServiceManager.Backup.Cache.EntitySetState parentSetState,
            string objectType,
            Cyverex.ServiceManager.Schema.Contracts.LinkPropInfo linkPropInfo,
            IEnumerable<GraphObject> linkedObjects,
            Cyverex.ServiceManager.Backup.Contracts.IBackupCounters counters,
            Cyverex.ServiceManager.Jobs.Contracts.IJobActionContext context)
        {
            Cyverex.ServiceManager.Backup.Cache.EntitySetState entitySetState;
            IEnumerable<LastStateWriteResult> result;
            entitySetState = await this.GetLinkedEntitySetAsync(parentSetState, objectType, true);
            result = null;
            if (linkPropInfo.Contained)
            {
                bool auxiliary;
                // For contained links the save is a full, non-incremental one, and changes are
                // reported only when the parent set is not on its first run.
                auxiliary = !parentSetState.FirstRun;
                result = await this.lastStateWriter.SaveEntitiesAsync(linkedObjects, entitySetState, incremental: false, reportChanges: auxiliary, counters: counters, token: ((IActionContext)context).CancellationToken);
            } else
            {
                bool updateAux;
                // Example: FirstRun false with no linked set gives a null checkpoint, then a null
                // auxiliary, then updateAux true. A checkpoint whose auxiliary is true gives
                // false, and a first run always gives false.
                if (!parentSetState.FirstRun)
                {
                    Cyverex.ServiceManager.Schema.Contracts.Models.History.checkpoint? lastCheckPoint;
                    bool? auxiliary1;
                    if (entitySetState == null)
                    {
                        lastCheckPoint = null;
                    }
                    else
                    {
                        lastCheckPoint = entitySetState.CheckPoint;
                    }
                    if (lastCheckPoint == null)
                    {
                        auxiliary1 = null;
                    }
                    else
                    {
                        auxiliary1 = lastCheckPoint.auxiliary;
                    }
                    updateAux = !auxiliary1.GetValueOrDefault(false);
                }
                else
                {
                    updateAux = false;
                }
                result = await this.lastStateWriter.EnsureCreatedAsync(linkedObjects, entitySetState, reportChanges: updateAux, counters: counters, token: ((IActionContext)context).CancellationToken);
            }
            // Results marked Failed are dropped, so callers only see entities that were actually
            // stored or already present.
            return result.Where(item => item.Kind != LastStateUpdateKind.Failed).Select(item => item.Entity);
        }
    }
}
