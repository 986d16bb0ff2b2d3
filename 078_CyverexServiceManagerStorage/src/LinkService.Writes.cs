/*
 * Writes link definitions and link rows to storage. RegisterDefinitionsAsync brings the
 * definitions from the registered builders into the LinkDefinition table and rebuilds the
 * in-memory `definitions` list. CreateDefinitionAsync adds single definitions on demand. The
 * remaining methods insert, bulk-copy, count and delete rows in the link tables named by those
 * definitions. Each write runs inside `storageRetry`, takes `maintenanceLock` for the table or
 * key, and then opens a transaction scope that is committed only after every step has succeeded.
 * Some readers and writers guard the shared `definitions` list with `locker`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Statistics.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Extensions;
using Cyverex.ServiceManager.Storage.SQL;
using log4net;
using ILinkService = Cyverex.ServiceManager.Storage.Contracts.ILinkService;

namespace Cyverex.ServiceManager.Storage;

/// <summary>
/// Service for operations with links in the data storage.
/// </summary>
public partial class LinkService : ILinkService, IStorageInitializer {
    /// <summary>
    /// Register links specified in link definition builders.
    /// </summary>
    public async Task RegisterDefinitionsAsync() {
        // This is a lazy query: only GetInstances runs here, and the builders' GetDefinitions
        // calls run again each time a retry attempt enumerates it in the loop below.
        var registration = linkDefBuiders.GetInstances().SelectMany(builder => builder.GetDefinitions());

        await storageRetry.ExecuteAsync(async () => {
            // Each attempt loads the stored definitions first, so each builder definition is
            // matched against what is stored and definitions added by a rolled-back attempt are
            // not kept.
            definitions = await LoadDefinitionsAsync().ConfigureAwait(false);
            using (await maintenanceLock.AccessStorageAsync(null).ConfigureAwait(false)) {
                using (var scope = await commands.CreateTransactionScopeAsync((string)null).ConfigureAwait(false)) {
                    foreach (var item in registration) {
                        // External links that have no right type are given the fixed right type
                        // "ExternalLinks" before they are matched or stored.
                        if (item.Flags.HasFlag(LinkFlags.External) && string.IsNullOrEmpty(item.RightType))
                            item.RightType = "ExternalLinks";

                        // Matching is by UniqueId only, so a builder can change a definition's
                        // types or relation and the stored row is updated in place. If two
                        // builders yield the same UniqueId, the second matches the entry the first
                        // just added or replaced, and its values win.
                        var dbItem = definitions.FirstOrDefault(d => d.UniqueId == item.UniqueId);
                        if (dbItem == null) {
                            definitions.Add(await InsertDefinitionAsync(item, scope.Instance));
                        } else {
                            // Copying the stored Id makes the update target the existing row, and
                            // the builder's object then replaces the cached one with the correct
                            // Id.
                            item.Id = dbItem.Id;
                            await UpdateDefinitionAsync(item, scope.Instance);
                            definitions.Remove(dbItem);
                            definitions.Add(item);
                        }
                    }

                    // The commit comes only after every builder definition is written, so a
                    // failure part-way leaves nothing from this attempt committed.
                    scope.Instance.Commit();
                }
            }
        });
    }

    /// <summary>
    /// Returns the Id of a forward definition for the three values, or else of a back definition,
    /// or else null.
    /// </summary>
    public long? GetDefinitionType(string leftType, string relation, string rightType) {
        return GetDefinition(leftType, relation, rightType)?.Id ?? GetBackDefinition(leftType, relation, rightType)?.Id;
    }

    /// <summary>
    /// When a definition with the same left type, relation and right type is already known, its Id
    /// is returned and nothing is written.
    /// </summary>
    public async Task<long> CreateDefinitionAsync(LinkDefinition definition) {
        var existing = GetDefinition(definition.LeftType, definition.Relation, definition.RightType);
        if (existing != null) return existing.Id;

        await storageRetry.ExecuteAsync(async () => {
            using (var scope = await commands.CreateTransactionScopeAsync((string)null).ConfigureAwait(false)) {
                // The link table is created before the definition row that names it is inserted.
                if (definition.LinkTable != null)
                    await CreateLinkTableAsync(definition.LinkTable);

                definition = await InsertDefinitionAsync(definition, scope.Instance).ConfigureAwait(false);
                scope.Instance.Commit();
            }
        }).ConfigureAwait(false);

        // The cache is extended only after the commit succeeded; a failed write leaves
        // `definitions` unchanged.
        lock (locker) {
            definitions.Add(definition);
        }

        return definition.Id;
    }

    /// <summary>
    /// Returns true if any row in any link table of a record-link definition matching `type` has
    /// `id` on either its left or its right side. The references are copied under `locker` so that
    /// the queries below run without holding it.
    /// </summary>
    public async Task<bool> HasLinksAsync(string type, string id) {
        IList<Reference> refs = null;
        lock (locker) {
            refs = definitions
                .Where(item => item.IsRecordLink())
                .FilterAny(type).Select(BuildReference).ToList();
        }

        // When no record-link definition matches the type, the result is false without a database
        // round trip.
        if (!refs.Any()) return false;

        return await storageRetry.ExecuteAsync(async () => {
            using (await maintenanceLock.AccessStorageAsync(id).ConfigureAwait(false)) {
                // One COUNT query is run per link table. For definitions 3 and 7 stored in the
                // same table, the filter reads "(TypeId=3 OR TypeId=7) AND (LeftId=x OR
                // RightId=x)", with the property names from LinkValueProps.
                foreach (var group in refs.GroupBy(item => item.LinkTable)) {
                    var typeFilter = group.Select(item => $"{LinkValueProps.TypeId}={item.Id}");
                    var filters = string.Concat("(", string.Join(" OR ", typeFilter), ") AND ");
                    filters +=
                        $"({LinkValueProps.LeftId}={keyConverter.ToFilterValue(id)} OR {LinkValueProps.RightId}={keyConverter.ToFilterValue(id)})";
                    var query = new Query(
                        $"SELECT COUNT(*) FROM {group.Key} WHERE {filters}",
                        group.Key);
                    var result = await commands.CreateQueryRequest()
                        .QuerySingleAsync<int>(query, null, null).ConfigureAwait(false);
                    // Stops at the first table with a match, so any remaining tables are not
                    // queried.
                    if (result > 0) return true;
                }
            }

            return false;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Record-link definitions without a table are given `defaultLinkTable`. This changes the
    /// passed object, which is also the object returned once its Id is set.
    /// </summary>
    private async Task<LinkDefinition> InsertDefinitionAsync(LinkDefinition definition, ITransactionScope scope) {
        if (definition.LinkTable == null && definition.IsRecordLink())
            definition.LinkTable = defaultLinkTable;

        var insertRequest = commands.CreateInsertRequest();

        insertRequest.AddParameter(LinkDefProps.Description, definition.Description);
        insertRequest.AddParameter(LinkDefProps.Flags, definition.Flags);
        insertRequest.AddParameter(LinkDefProps.LeftType, definition.LeftType);
        insertRequest.AddParameter(LinkDefProps.Relation, definition.Relation);
        insertRequest.AddParameter(LinkDefProps.RightType, definition.RightType);
        insertRequest.AddParameter(LinkDefProps.UniqueId, definition.UniqueId);
        insertRequest.AddParameter(LinkDefProps.BackLink, definition.BackLink);
        insertRequest.AddParameter(LinkDefProps.RightKey, definition.RightKey);
        insertRequest.AddParameter(LinkDefProps.LeftKey, definition.LeftKey);
        insertRequest.AddParameter(LinkDefProps.LinkTable, definition.LinkTable);

        // The parameters are built once, outside the retry; only the execution and the reading of
        // the generated Id are repeated.
        return await storageRetry.ExecuteAsync(async () => {
            var result = await insertRequest.ExecuteAsync("LinkDefinition", scope, false, LinkDefProps.Id)
                .ConfigureAwait(false);
            // The insert returns the generated Id column, which is cast to long and written back
            // into the definition.
            definition.Id = (long)result[LinkDefProps.Id];
            logger.Info(
                $"Link definition created {definition.Id}. {definition.LeftType} > {definition.Relation} > {definition.RightType} ({definition.Flags})");
            return definition;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The table default here depends on IsLinkRecordDefinition, while the insert path uses
    /// IsRecordLink.
    /// </summary>
    private async Task UpdateDefinitionAsync(LinkDefinition definition, ITransactionScope scope) {
        if (definition.LinkTable == null && IsLinkRecordDefinition(definition))
            definition.LinkTable = defaultLinkTable;

        var request = commands.CreateUpdateRequest();

        request.AddParameter(LinkDefProps.Description, definition.Description);
        request.AddParameter(LinkDefProps.Flags, definition.Flags);
        request.AddParameter(LinkDefProps.LeftType, definition.LeftType);
        request.AddParameter(LinkDefProps.Relation, definition.Relation);
        request.AddParameter(LinkDefProps.RightType, definition.RightType);
        request.AddParameter(LinkDefProps.UniqueId, definition.UniqueId);
        request.AddParameter(LinkDefProps.BackLink, definition.BackLink);
        request.AddParameter(LinkDefProps.RightKey, definition.RightKey);
        request.AddParameter(LinkDefProps.LeftKey, definition.LeftKey);
        // The stored column always receives a table name. A definition left without one is written
        // with `defaultLinkTable`, while its in-memory LinkTable stays null.
        request.AddParameter(LinkDefProps.LinkTable, definition.LinkTable ?? defaultLinkTable);

        await storageRetry.ExecuteAsync(async () => {
            // The update is restricted to the row whose Id was copied from the stored definition.
            var condition = new SimpleCommandCondition
                {Key = LinkDefProps.Id, KeyValue = definition.Id.ToString()};
            await request.ExecuteAsync(new[] {condition}, "LinkDefinition", scope, null).ConfigureAwait(false);
            logger.Info(
                $"Link definition updated {definition.Id}. {definition.LeftType} > {definition.Relation} > {definition.RightType} ({definition.Flags})");
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the reverse side of a link request. For A -&gt; [B, C] it inserts B -&gt; [A] and C
    /// -&gt; [A] under the back definition, and it returns the right ids (B, C) for which at least
    /// one row was actually inserted.
    /// </summary>
    private async Task<IEnumerable<string>> CreateBackLinksAsync(LinkRequest backLinkRequest,
        LinkDefinition backLinkDef) {
        var updated = new List<string>();

        foreach (var rightId in backLinkRequest.RightIds) {
            var newBackLinkRequest = new LinkRequest {
                LeftId = rightId,
                LeftType = backLinkDef.LeftType,
                RightType = backLinkDef.RightType,
                Relation = backLinkDef.Relation,
                RightIds = new[] {backLinkRequest.LeftId}
            };
            var inserted = await InsertLinksAsync(newBackLinkRequest, backLinkDef).ConfigureAwait(false);
            if (inserted.Any()) updated.Add(rightId);
        }

        return updated;
    }

    private async Task<IEnumerable<string>> InsertLinksAsync(LinkRequest linkRequest, LinkDefinition linkDef) {
        // Links that are not record links have no table rows, so every requested id is reported as
        // updated without writing anything.
        if (!linkDef.IsRecordLink())
            return linkRequest.RightIds;

        // A single-value definition accepts at most one right id. More than one is logged and
        // rejected before any storage access.
        if (!linkDef.Flags.HasFlag(LinkFlags.Collection) && linkRequest.RightIds.Count() > 1) {
            logger.Error($"Several links for a single value property. {linkDef}");
            throw new NotSupportedException();
        }

        return await storageRetry.ExecuteAsync(() => InsertLinksRetriableAsync(linkRequest, linkDef))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces or extends a left record's links in a single transaction and returns only the right
    /// ids whose rows were newly inserted.
    /// </summary>
    private async Task<IEnumerable<string>> InsertLinksRetriableAsync(LinkRequest linkRequest,
        LinkDefinition linkDef) {
        var updated = new List<string>();
        using (await maintenanceLock.AccessStorageAsync(linkDef.LinkTable).ConfigureAwait(false)) {
            using (var scope = await commands.CreateTransactionScopeAsync((string)null).ConfigureAwait(false)) {
                var scopeInstance = scope.Instance;
                var rightIds = linkRequest.RightIds;
                // Non-GUID ids make Guid.Parse throw before any delete or insert is issued.
                var leftId = Guid.Parse(linkRequest.LeftId);
                // For single-value links, rows for the same left id and type that point to a
                // different right id are deleted first. Example: if L currently links to R1 and R2
                // is requested, the R1 row is removed and R2 is inserted, giving [R2]. If R1 is
                // requested again, nothing is deleted, the insert conflicts, and the result is
                // empty.
                if (!linkDef.Flags.HasFlag(LinkFlags.Collection) && rightIds.Any())
                    await CleanSingleValueLinkAsync(leftId, Guid.Parse(rightIds.First()),
                            linkDef.LinkTable, linkDef.Id, scopeInstance)
                        .ConfigureAwait(false);
                // Rows that already exist count as conflicts inside InsertLinkAsync, so they are
                // skipped rather than failing the transaction.
                foreach (var rightId in rightIds)
                    if (await InsertLinkAsync(linkDef.LinkTable, leftId, Guid.Parse(rightId), linkDef.Id, scopeInstance)
                            .ConfigureAwait(false))
                        updated.Add(rightId);

                scopeInstance.Commit();
            }
        }

        return updated;
    }

    /// <summary>
    /// Writes many link rows with a single copy request. When `cleanCurrentValues` is set, all
    /// existing rows of each left id and type pair in the input are removed first, so the copied
    /// rows become the full set for those pairs.
    /// </summary>
    private async Task InsertBulkLinksRetriableAsync(IEnumerable<LinkIds> ids, string linkTable,
        bool cleanCurrentValues) {
        using (await maintenanceLock.AccessStorageAsync(linkTable).ConfigureAwait(false)) {
            using (var scope = await commands.CreateTransactionScopeAsync((string)null).ConfigureAwait(false)) {
                var scopeInstance = scope.Instance;
                if (cleanCurrentValues) {
                    // Grouping by left id and then by type id means each pair is deleted once,
                    // however many rows it has in the input.
                    foreach (var leftIdGroup in ids.GroupBy(a => a.LeftId))
                        foreach (var typeIdGroup in leftIdGroup.GroupBy(a => a.TypeId))
                            await CleanLinkAsync(leftIdGroup.Key, linkTable, typeIdGroup.Key, scopeInstance)
                                .ConfigureAwait(false);
                }

                var request = commands.CreateCopyRequest();
                foreach (var item in ids) {
                    // Each item becomes one copied row with the columns leftId, rightId and
                    // typeId.
                    request.AddRow();
                    request.SetValue("leftId", item.LeftId);
                    request.SetValue("rightId", item.RightId);
                    request.SetValue("typeId", item.TypeId);
                }

                await request.ExecuteAsync(linkTable, scopeInstance).ConfigureAwait(false);
                scopeInstance.Commit();
            }
        }
    }

    /// <summary>
    /// Deletes every row of the given left id and type in the table and returns the deleted-row
    /// count from the request.
    /// </summary>
    private Task<int> CleanLinkAsync(Guid leftId, string linkTable, long typeId, ITransactionScope scope) {
        var request = commands.CreateDeleteRequest();
        var conditions = new CommandCondition[] {
            new SimpleCommandCondition {Key = LinkValueProps.LeftId, KeyValue = $"'{leftId}'"},
            new SimpleCommandCondition {Key = LinkValueProps.TypeId, KeyValue = typeId.ToString()}
        };

        return request.ExecuteAsync(conditions, linkTable, scope);
    }

    /// <summary>
    /// Deletes the rows of the given left id and type whose right id is not `rightId`, leaving at
    /// most the one row that is being kept.
    /// </summary>
    private Task<int> CleanSingleValueLinkAsync(Guid leftId, Guid rightId, string linkTable, long typeId,
        ITransactionScope scope) {
        var request = commands.CreateDeleteRequest();
        var conditions = new CommandCondition[] {
            new SimpleCommandCondition {
                Key = LinkValueProps.RightId,
                KeyValue = $"'{rightId}'",
                Expression = ConditionExpression.NotEqual
            },
            new SimpleCommandCondition {
                Key = LinkValueProps.LeftId,
                KeyValue = $"'{leftId}'"
            },
            new SimpleCommandCondition {Key = LinkValueProps.TypeId, KeyValue = typeId.ToString()}
        };

        return request.ExecuteAsync(conditions, linkTable, scope);
    }

    /// <summary>
    /// Returns true when the insert affected a row. It returns false when the storage error
    /// translates to a ConflictException, which is treated as the row already existing; any other
    /// error is rethrown unchanged.
    /// </summary>
    private async Task<bool> InsertLinkAsync(string table, Guid leftId, Guid rightId, long typeId,
        ITransactionScope scope) {
        var request = commands.CreateInsertRequest();

        request.AddParameter(LinkValueProps.LeftId, leftId);
        request.AddParameter(LinkValueProps.RightId, rightId);
        request.AddParameter(LinkValueProps.TypeId, typeId);

        try {
            return await request.ExecuteNoQueryAsync(table, scope).ConfigureAwait(false) > 0;
        } catch (Exception e) {
            if (errorTranslator.Translate(e) is ConflictException) return false;
            throw;
        }
    }

    /// <summary>
    /// Removes links of one definition for a left id and returns the right ids whose rows were
    /// deleted.
    /// </summary>
    private async Task<IEnumerable<string>> DeleteDirectLinkRetriableAsync(LinkRequest request,
        LinkDefinition definition) {
        var result = new List<string>();
        using (await maintenanceLock.AccessStorageAsync(definition.LinkTable).ConfigureAwait(false)) {
            using (var scope = await commands.CreateTransactionScopeAsync((string)null).ConfigureAwait(false)) {
                // With no right ids, every row of this left id and definition is deleted in one
                // statement, and the returned list stays empty.
                if (request.RightIds == null || !request.RightIds.Any()) {
                    var delRequest = commands.CreateDeleteRequest();
                    var conditions = new CommandCondition[] {
                        new SimpleCommandCondition {
                            Key = LinkValueProps.LeftId, KeyValue = keyConverter.ToFilterValue(request.LeftId)
                        },
                        new SimpleCommandCondition {
                            Key = LinkValueProps.TypeId, KeyValue = definition.Id.ToString()
                        }
                    };
                    await delRequest.ExecuteAsync(conditions, definition.LinkTable, scope.Instance)
                        .ConfigureAwait(false);
                } else {
                    // Each right id gets its own delete, so only ids that matched at least one row
                    // end up in the result.
                    foreach (var rightId in request.RightIds) {
                        var parsedRightId = keyConverter.ToFilterValue(rightId);
                        var delRequest = commands.CreateDeleteRequest();
                        var conditions = new CommandCondition[] {
                            new SimpleCommandCondition {
                                Key = LinkValueProps.LeftId,
                                KeyValue = $"'{Guid.Parse(request.LeftId)}'"
                            },
                            new SimpleCommandCondition {
                                Key = LinkValueProps.RightId,
                                KeyValue = parsedRightId
                            },
                            new SimpleCommandCondition {
                                Key = LinkValueProps.TypeId,
                                KeyValue = definition.Id.ToString()
                            }
                        };

                        var deleted = await delRequest.ExecuteAsync(conditions, definition.LinkTable, scope.Instance)
                            .ConfigureAwait(false);
                        if (deleted > 0) result.Add(rightId);
                    }
                }

                // All the deletes are committed together after the last one has run.
                scope.Instance.Commit();
            }
        }

        return result;
    }
}
