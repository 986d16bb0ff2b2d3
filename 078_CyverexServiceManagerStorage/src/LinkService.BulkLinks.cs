/*
 * Handles link operations in bulk: it groups bulk link requests by the link table of their type
 * and inserts each table's batch under retry, and it builds back links one target at a time. It
 * also checks whether an id appears in the link tables of given references, and reads link rows
 * filtered by left or right ids. Queries are built as SQL text from values formatted by
 * keyConverter and run through commands. Storage access is guarded by maintenanceLock and retried
 * through storageRetry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Extensions;
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Storage
{
    public partial class LinkService : ILinkService, IStorageInitializer
    {
        /// <summary>
        /// Reverses the request: each id in RightIds becomes the left side of a new link whose only
        /// right id is the original LeftId, typed by the back link definition. For LeftId A and
        /// RightIds [B, C], it inserts B→A and C→A. The result lists only the ids for which
        /// InsertLinksAsync reported an inserted link.
        /// </summary>
        async Task<IEnumerable<string>> InsertBackLinkAsync(LinkRequest backLinkRequest, LinkDefinition backLinkDef)
        {
            var addedBackLinks = new List<string>();
            foreach (var key in backLinkRequest.RightIds)
            {
                var request = new LinkRequest()
                {
                    LeftId = key,
                    LeftType = backLinkDef.LeftType,
                    RightType = backLinkDef.RightType,
                    Relation = backLinkDef.Relation,
                    RightIds = new[] { backLinkRequest.LeftId },
                };

                if ((await InsertLinksAsync(request, backLinkDef)).Any())
                    addedBackLinks.Add(key);
            }

            return addedBackLinks;
        }

        public async Task InsertBulkLinksAsync(BulkLinkRequest bulkLinkRequest)
        {
            // A null or empty Ids list only logs and returns, so nothing is written.
            if (bulkLinkRequest.Ids?.Any() != true)
            {
                logger.Info($"No bulk links are specified.");
                return;
            }

            // Group bulk request by link type.
            var linkTables = new Dictionary<string, List<LinkIds>>();
            // One flag covers the whole request: once any single-value group passes its check,
            // every table batch is inserted with cleanCurrentLinkValues set.
            bool cleanCurrentLinkValues = false;
            foreach (var grpb in bulkLinkRequest.Ids.GroupBy(a => a.TypeId))
            {
                var linkDef = GetDefinitionByType(grpb.Key);
                // Groups whose definition is not a record link are dropped without a message.
                if (LinkExtension.IsRecordLink(linkDef))
                {
                    if (!bulkLinkRequest.NoConsistencyCheck && !linkDef.Flags.HasFlag(LinkFlags.Collection))
                    {
                        // For a single-value link type, two entries with the same LeftId fail the
                        // whole request before anything is written. Setting NoConsistencyCheck
                        // skips this check and leaves the flag unset.
                        if (grpb.GroupBy(a => a.LeftId).Where(a => a.Count() > 1).Any())
                        {
                            logger.Error($"Several links for a single value property. {linkDef}");
                            throw new NotSupportedException();
                        }

                        cleanCurrentLinkValues = true;
                    }

                    // Several link types can share one link table, so their entries are merged and
                    // each table gets one bulk insert.
                    if (!linkTables.TryGetValue(linkDef.LinkTable, out List<LinkIds> items))
                    {
                        items = new List<LinkIds>(grpb);
                        _ = linkTables.TryAdd(linkDef.LinkTable, items);
                    }
                    else
                    {
                        items.AddRange(grpb);
                    }
                }
            }

            // Forward bulk links.
            foreach (var tableGroup in linkTables)
            {
                await storageRetry.ExecuteAsync(() => InsertBulkLinksRetriableAsync(tableGroup.Value, tableGroup.Key, cleanCurrentLinkValues));
            }
        }

        /// <summary>
        /// Stops at the first table with a match. For reference type ids 3 and 5 in one table, the
        /// filter reads (type=3 OR type=5) AND (left=id OR right=id).
        /// </summary>
        Task<bool> HasLinksAsync(string id, IEnumerable<Reference> refs) =>
            storageRetry.ExecuteAsync(async () =>
            {
                // The lock is keyed by the entity id and is held across all table queries.
                using (await maintenanceLock.AccessStorageAsync(id))
                {
                    foreach (var tableGroup in refs.GroupBy(item => item.LinkTable))
                    {
                        var filter = "(" + string.Join(" OR ", tableGroup.Select(item => $"{Constants.LinkValueProps.TypeId}={item.Id}")) + ") AND ";
                        filter += $"({Constants.LinkValueProps.LeftId}={keyConverter.ToFilterValue(id)} OR {Constants.LinkValueProps.RightId}={keyConverter.ToFilterValue(id)})";

                        var count = await commands.CreateQueryRequest().QuerySingleAsync<int>(new Cyverex.ServiceManager.Storage.Contracts.SQL.Query(
                            "SELECT COUNT(*) FROM " + tableGroup.Key + " WHERE " + filter, tableGroup.Key));
                        if (count > 0)
                            return true;
                    }
                }

                return false;
            });

        async Task<ReferenceValue[]> GetAllValuesInternalAsync(IEnumerable<string> leftIds, IEnumerable<string> rightIds, LinkDefinition definition)
        {
            // A non-null leftIds wins, and rightIds is then ignored; otherwise rows are matched on
            // the right id column.
            if (leftIds != default)
            {
                var targetTable = definition.LinkTable;
                var idFilter = string.Join(" OR ", leftIds.Select(item => $"{Constants.LinkValueProps.LeftId}={keyConverter.ToFilterValue(item)}"));

                return await storageRetry.ExecuteAsync(() => QueryValuesAsync(targetTable, idFilter));
            }
            else
            {
                var targetTable = definition.LinkTable;
                var idFilter = string.Join(" OR ", rightIds.Select(item => $"{Constants.LinkValueProps.RightId}={keyConverter.ToFilterValue(item)}"));

                return await storageRetry.ExecuteAsync(() => QueryValuesAsync(targetTable, idFilter));
            }
        }

        async Task<ReferenceValue[]> QueryValuesAsync(string targetTable, string idFilter)
        {
            // Here the lock is keyed by the table name, not by an entity id as in HasLinksAsync.
            using (await maintenanceLock.AccessStorageAsync(targetTable))
            {
                var columns = $"{Constants.LinkValueProps.Id}, {Constants.LinkValueProps.LeftId}, {Constants.LinkValueProps.RightId}, {Constants.LinkValueProps.TypeId}";

                // Each row is mapped to a ReferenceValue, with the left and right ids rendered as
                // strings in the "N" format.
                return (await commands.CreateQueryRequest().QueryAsync<LinkValue>(new Cyverex.ServiceManager.Storage.Contracts.SQL.Query(
                    $"SELECT {columns} FROM {targetTable} WHERE {idFilter}", targetTable))).Select(item => new ReferenceValue()
                    {
                        Id = item.Id,
                        LeftId = item.LeftId.ToString("N"),
                        RightId = item.RightId.ToString("N"),
                        TypeId = item.TypeId,
                    }).ToArray();
            }
        }

        public async Task ValidateLinksAsync(string name, CancellationToken stoppingToken = default, ITransactionScope scope = null)
        {
            // The modeler is created with the service's own Name, while the name argument selects
            // the link table that ConfigureLinkTable sets up before saving.
            var modeler = modelerFactory.Create(Name, null);
            ConfigureLinkTable(modeler, name);

            await modeler.SaveAsync();
        }
    }
}
