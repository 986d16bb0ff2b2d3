/*
 * Manages link definitions and link values in relational storage. It declares the LinkDefinition
 * table and its indexes, inserts definitions, bulk-copies link rows into a link table, inserts
 * single link values while tolerating conflicts, checks whether a record id appears in any link,
 * and returns right-hand link ids. The in-memory definitions list is read only under locker, while
 * storage work runs under maintenanceLock, keyed by a record id or a link table name. Methods that
 * take an ITransactionScope run inside the caller's transaction, but CleanAsync opens and commits
 * its own.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Extensions;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Extensions;
using Cyverex.ServiceManager.Storage.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Storage;

public partial class LinkService : ILinkService, IStorageInitializer
{
    /// <summary>
    /// Returns true as soon as any link table holds a row whose type is one of the record-link
    /// definitions matched by type and whose left or right id equals id.
    /// </summary>
    public async Task<bool> IsInUsedAsync(string id, string type)
    {
        List<Reference> refs = default!;
        // The matching definitions are copied into a list under the lock, so the awaited storage
        // queries below work on a fixed set and the lock is never held across an await.
        lock (locker)
        {
            refs = [.. definitions
            .Where(item => item.IsRecordLink())
            .FilterAny(type)
            .Select(item => BuildReference(item))];
        }

        // When no record-link definition matches, no query is sent and the id counts as unused.
        if (!refs.Any())
        {
            return false;
        }

        return await storageRetry.ExecuteAsync(async () =>
        {
            using (await maintenanceLock.AccessStorageAsync(id))
            {
                // One COUNT query runs per link table. For example, definitions 3 and 7 stored in
                // the same table give a single query whose condition is (type id 3 OR type id 7)
                // AND (left id OR right id equals the converted id).
                foreach (var r in refs.GroupBy(item => item.LinkTable))
                {
                    // Ids of the same type of compound by or
                    var condition = $"({string.Join(" OR ", r.Select(item => $"{Constants.LinkValueProps.TypeId}={item.Id}"))}) AND ";

                    // Ids left or right compound by or
                    condition += $"({Constants.LinkValueProps.LeftId}={keyConverter.ToFilterValue(id)} OR {Constants.LinkValueProps.RightId}={keyConverter.ToFilterValue(id)})";

                    var query = $"SELECT COUNT(*) FROM {r.Key} WHERE {condition}";
                    // A positive count ends the loop early, so the remaining link tables are not
                    // queried.
                    if (await commands.CreateQueryRequest().QuerySingleAsync<int>(new Query(query, r.Key)) > 0)
                    {
                        return true;
                    }
                }

                return false;
            }
        });
    }

    public async Task InitializeAsync(ITableModeler modeler)
    {
        // During an upgrade, UpgradeAsync runs before the tables below are declared.
        if (modeler.IsUpgradeInProgress)
        {
            await UpgradeAsync(modeler);
        }

        modeler.AddTable("LinkDefinition")
                .AddIdentity(Constants.LinkDefProps.Id)
                .AddGuid(Constants.LinkDefProps.UniqueId)
                .AddText(Constants.LinkDefProps.LeftType, 450, isnull: true)
                .AddText(Constants.LinkDefProps.RightType, 450, isnull: true)
                .AddText(Constants.LinkDefProps.Relation, 450, isnull: true)
                .AddText(Constants.LinkDefProps.BackLink, isnull: true)
                .AddText(Constants.LinkDefProps.LeftKey, isnull: true)
                .AddText(Constants.LinkDefProps.RightKey, isnull: true)
                .AddInt64(Constants.LinkDefProps.Flags)
                .AddText(Constants.LinkDefProps.Description, isnull: true)
                .AddText(Constants.LinkDefProps.LinkTable, isnull: true)
                .AddUniqueIndex(Constants.LinkDefProps.UniqueId);

        // The unique index is filtered, so only rows with all three of left type, right type and
        // relation set must be unique. Rows with any of them null are not constrained by it.
        modeler.AddIndex("LinkDefinition",
            unique: true,
            columns: [
                Constants.LinkDefProps.LeftType,
                Constants.LinkDefProps.RightType,
                Constants.LinkDefProps.Relation,
            ])
            .Condition($"[{Constants.LinkDefProps.LeftType}] IS NOT NULL AND [{Constants.LinkDefProps.RightType}] IS NOT NULL AND [{Constants.LinkDefProps.Relation}] IS NOT NULL");

        ConfigureLinkTable(modeler, defaultLinkTable);
    }

    /// <summary>
    /// Writes all given link rows into linkTable inside one transaction, with the maintenance lock
    /// keyed by the table name.
    /// </summary>
    public async Task CleanAsync(IEnumerable<LinkIds> ids, string linkTable, bool cleanCurrentValues = false)
    {
        using (await maintenanceLock.AccessStorageAsync(linkTable))
        using (var scope = await commands.CreateTransactionScopeAsync())
        {
            // Changing the link value type generates leftover links with the historical value,
            // if there was a removal of desired links that leftover remains on the table.
            // These columns are present on both link columns and this allows to have records with those keys being
            // deleted efficiently before proceeding to bulk insert.
            if (cleanCurrentValues)
            {
                // CleanLinkAsync runs once per distinct left id and type id pair. For example,
                // rows (A,B1,5), (A,B2,5) and (A,B3,6) lead to two calls: (A,5) and (A,6).
                foreach (var lgroup in ids.GroupBy(a => a.LeftId))
                {
                    foreach (var rgroup in lgroup.GroupBy(a => a.TypeId))
                        await CleanLinkAsync(lgroup.Key, linkTable, rgroup.Key, scope.Instance);
                }
            }

            // Each LinkIds becomes one row of the bulk copy. Commit is reached only after the copy
            // succeeds, so an exception leaves the transaction uncommitted.
            var request = commands.CreateCopyRequest();
            foreach (var p in ids)
            {
                request.AddRow();
                request.SetValue("leftId", p.LeftId);
                request.SetValue("rightId", p.RightId);
                request.SetValue("typeId", p.TypeId);
            }

            await request.ExecuteAsync(linkTable, scope.Instance);
            scope.Instance.Commit();
        }
    }

    public async Task<LinkDefinition> CreateLinkDefinitionAsync(ITransactionScope scope, LinkDefinition definition)
    {
        // A record link without a table is assigned the default link table before insert, so the
        // stored row records which table holds its values.
        if (definition.LinkTable == null
            && definition.IsRecordLink())
        {
            definition.LinkTable = defaultLinkTable;
        }

        var insertRequest = commands.CreateInsertRequest();
        insertRequest.AddParameter(Constants.LinkDefProps.Description, definition.Description);
        insertRequest.AddParameter(Constants.LinkDefProps.Flags, definition.Flags);
        insertRequest.AddParameter(Constants.LinkDefProps.LeftType, definition.LeftType);
        insertRequest.AddParameter(Constants.LinkDefProps.Relation, definition.Relation);
        insertRequest.AddParameter(Constants.LinkDefProps.RightType, definition.RightType);
        insertRequest.AddParameter(Constants.LinkDefProps.UniqueId, definition.UniqueId);
        insertRequest.AddParameter(Constants.LinkDefProps.BackLink, definition.BackLink);
        insertRequest.AddParameter(Constants.LinkDefProps.RightKey, definition.RightKey);
        insertRequest.AddParameter(Constants.LinkDefProps.LeftKey, definition.LeftKey);
        insertRequest.AddParameter(Constants.LinkDefProps.LinkTable, definition.LinkTable);

        // Only the execution is retried. The parameters are built once and reused on each attempt.
        return await storageRetry.ExecuteAsync(async () =>
        {
            var result = await insertRequest.ExecuteAsync("LinkDefinition", scope, false, Constants.LinkDefProps.Id);
            // The identity generated by the database is written back into the definition that is
            // returned.
            definition.Id = (long)result[Constants.LinkDefProps.Id];
            logger.Info($"Link definition created {definition.Id}. {definition.LeftType} > {definition.Relation} > {definition.RightType} ({definition.Flags})");
            return definition;
        });
    }

    /// <summary>
    /// Returns true when a row is inserted. It returns false when the storage error translates to a
    /// ConflictException, and any other error is rethrown as the original exception.
    /// </summary>
    public async Task<bool> TryInsertLinkOnSingleValue(ITransactionScope scope, string table, Guid leftId, Guid rightId, long typeId)
    {
        var request = commands.CreateInsertRequest();
        request.AddParameter(Constants.LinkValueProps.LeftId, leftId);
        request.AddParameter(Constants.LinkValueProps.RightId, rightId);
        request.AddParameter(Constants.LinkValueProps.TypeId, typeId);

        try
        {
            return await request.ExecuteNoQueryAsync(table, scope) > 0;
        }
        catch (Exception e)
        {
            var ex = errorTranslator.Translate(e);
            if (ex is not ConflictException)
                throw;
        }

        return false;
    }

    public async Task<IEnumerable<string>> GetRightLinksAsync(ITransactionScope scope, GetLinksForIndividual linkRequest, LinkDefinition linkDef)
    {
        if (linkDef.IsRecordLink())
        {
            // A definition without MULTIPLE accepts at most one right id, and more than one raises
            // NotSupportedException after logging.
            if (!linkDef.Flags.HasFlag(LinkFlags.MULTIPLE) && linkRequest.RightIds.Count() > 1)
            {
                logger.Error($"Several links for a single value property. {linkDef}");
                throw new NotSupportedException();
            }
            return await storageRetry.ExecuteAsync(() => GetLinksForRecordAsync(linkRequest, linkDef));
        }

        // For links that are not record links, the requested right ids are returned unchanged
        // without touching storage.
        return linkRequest.RightIds;
    }
}
