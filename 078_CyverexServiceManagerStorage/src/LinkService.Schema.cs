/*
 * Keeps the link-definition catalog and link tables: it declares their schema and upgrades, loads
 * the LinkDefinition rows into a case-insensitive set, and resolves definitions forward (by
 * relation) or backward (by back-link name) while holding locker. Resolved definitions become
 * Reference objects whose bracket-qualified column aliases let a back reference read the same link
 * table with its sides swapped. Link rows are read from one link table per call, filtered by
 * definition Ids plus left or right ids, each read running inside storageRetry.ExecuteAsync while
 * holding maintenanceLock for that table. Back links are removed one pair at a time through
 * DeleteDirectLinkRetriableAsync.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Extensions;
using Cyverex.ServiceManager.Storage.SQL;
using MoreLinq;
using LinkValueProps = Cyverex.ServiceManager.Schema.Contracts.Constants.LinkValueProps;
using LinkDefProps = Cyverex.ServiceManager.Schema.Contracts.Constants.LinkDefProps;

namespace Cyverex.ServiceManager.Storage
{
    /// <summary>
    /// Provides an implementation of <see cref="ILinkService" />.
    /// </summary>
    /// <seealso cref="ILinkService" />
    public partial class LinkService : ILinkService, IStorageInitializer
    {
        /// <summary>
        /// Two definitions are equal when LeftType, RightType and Relation match ignoring case, so
        /// "User/Group/MemberOf" and "user/group/memberof" count as one, and a HashSet built from
        /// both keeps the first.
        /// </summary>
        private class DefinitionComparer: IEqualityComparer<LinkDefinition>
        {
            public bool Equals(LinkDefinition x, LinkDefinition y)
            {
                return string.Equals(x.LeftType, y.LeftType, StringComparison.OrdinalIgnoreCase) &&
                       string.Equals(x.RightType, y.RightType, StringComparison.OrdinalIgnoreCase) &&
                       string.Equals(x.Relation, y.Relation, StringComparison.OrdinalIgnoreCase);
            }
            public int GetHashCode(LinkDefinition obj)
            {

                // Null parts add 0. Because the three lowercased hashes are summed, swapping
                // LeftType and RightType gives the same hash, but Equals still tells such
                // definitions apart.
                return (obj.LeftType?.ToLower().GetHashCode() ?? 0) + (obj.RightType?.ToLower().GetHashCode() ?? 0) +
                       (obj.Relation?.ToLower().GetHashCode() ?? 0);
            }
        }

        /// <summary>
        /// Returns the rows of the link table whose TypeId is one of the references' Ids and whose
        /// LeftId is one of leftIds, with both GUID sides rendered in "N" form.
        /// </summary>
        public async Task<ReferenceValue[]> QueryLinksAsync(IEnumerable<Reference> references, IEnumerable<string> leftIds)
        {
            if(references == null || !references.Any() || !leftIds.Any())
            {
                return Array.Empty<ReferenceValue>();
            }

            var targetTables = references.Select(item => item.LinkTable).Distinct();
            // All references must share one LinkTable, because the query reads a single table. Two
            // references pointing at different tables raise NotSupportedException before any
            // storage access.
            if (targetTables.Count() > 1)
            {
                throw new NotSupportedException();
            }
            var targetTable = targetTables.First();
            // Builds "(TypeId=a OR TypeId=b) AND (LeftId=x OR LeftId=y)", so a row matches any of
            // the given relations paired with any of the given left ids. An empty leftIds returns
            // no links before the filter is built.
            var idFilter = "("+ string.Join(" OR ", references.Select(item => $"{LinkValueProps.TypeId}={item.Id}")) + ") AND ";
            idFilter += "("+ string.Join(" OR ", leftIds.Select(item => LinkValueProps.LeftId + "=" + keyConverter.ToFilterValue(item))) + ")";
            // The lock is taken inside the retried delegate, so each run of the delegate acquires
            // and releases it again around the query.
            return await storageRetry.ExecuteAsync(async () =>
            {
                using (await maintenanceLock.AccessStorageAsync(targetTable))
                {
                    var column = $"{LinkValueProps.Id}, {LinkValueProps.LeftId}, {LinkValueProps.RightId}, {LinkValueProps.TypeId}";
                    var result = await commands.CreateQueryRequest().QueryAsync<LinkValue>(new global::Cyverex.ServiceManager.Storage.Contracts.SQL.Query($"SELECT {column} FROM {targetTable} WHERE {idFilter}", targetTable));
                    // "N" formats each GUID as 32 hex digits with no hyphens or braces.
                    return result.Select(item => new ReferenceValue { Id = item.Id, LeftId = item.LeftId.ToString("N"), RightId = item.RightId.ToString("N"), TypeId = item.TypeId }).ToArray();
                }
            });
        }

        /// <summary>
        /// Mirrors QueryLinksAsync but matches rightIds against the RightId column, giving the
        /// links that point at those ids.
        /// </summary>
        public async Task<ReferenceValue[]> QueryRightLinksAsync(IEnumerable<Reference> references, IEnumerable<string> rightIds)
        {
            if (references == null || !references.Any() || !rightIds.Any())
            {
                return Array.Empty<ReferenceValue>();
            }

            var targetTables = references.Select(item => item.LinkTable).Distinct();
            if (targetTables.Count() > 1)
            {
                throw new NotSupportedException();
            }
            var targetTable = targetTables.First();
            var idFilter = "("+ string.Join(" OR ", references.Select(item => $"{LinkValueProps.TypeId}={item.Id}")) + ") AND ";
            // Each right id goes through keyConverter.ToFilterValue before it is placed in the SQL
            // text.
            idFilter += "(" + string.Join(" OR ", rightIds.Select(item => LinkValueProps.RightId + "=" + keyConverter.ToFilterValue(item))) + ")";
            return await storageRetry.ExecuteAsync(async () =>
            {
                using (await maintenanceLock.AccessStorageAsync(targetTable))
                {
                    var column = $"{LinkValueProps.Id}, {LinkValueProps.LeftId}, {LinkValueProps.RightId}, {LinkValueProps.TypeId}";
                    var result = await commands.CreateQueryRequest().QueryAsync<LinkValue>(new global::Cyverex.ServiceManager.Storage.Contracts.SQL.Query($"SELECT {column} FROM {targetTable} WHERE {idFilter}", targetTable));
                    return result.Select(item => new ReferenceValue { Id = item.Id, LeftId = item.LeftId.ToString("N"), RightId = item.RightId.ToString("N"), TypeId = item.TypeId }).ToArray();
                }
            });
        }

        /// <summary>
        /// Removes the reverse side of a back-link request, one right id at a time, and returns the
        /// right ids whose deletion returned at least one item.
        /// </summary>
        private async Task<IEnumerable<string>> DeleteBackLinkAsync(LinkRequest backLinkRequest, LinkDefinition backLinkDef)
        {
            var result = new List<string>();
            foreach (var rightId in backLinkRequest.RightIds)
            {
                // Sides are swapped: for a back request with LeftId A and RightIds [B, C], this
                // builds B→[A] and then C→[A], both using the back definition's types and
                // relation.
                var directRequest = new LinkRequest
                {
                    LeftId = rightId,
                    LeftType = backLinkDef.LeftType,
                    RightType = backLinkDef.RightType,
                    Relation = backLinkDef.Relation,
                    RightIds = new[] {backLinkRequest.LeftId}
                };
                // Each pair is retried on its own, so a retry repeats only the current pair and
                // not those before it.
                var deleted = await storageRetry.ExecuteAsync(() => DeleteDirectLinkRetriableAsync(directRequest, backLinkDef));
                if (deleted.Any())
                {
                    result.Add(rightId);
                }
            }
            return result;
        }

        /// <summary>
        /// Matches Relation ignoring case, narrows by the Filter extension with the given types,
        /// and returns null when nothing matches. Reads of definitions happen under locker.
        /// </summary>
        private LinkDefinition GetDefinition(string leftType, string relation, string rightType)
        {
            lock (locker)
            {
                return definitions.Where(item =>
                        item.Relation.Equals(relation, StringComparison.OrdinalIgnoreCase))
                    .Filter(leftType, rightType)
                    .FirstOrDefault();
            }
        }

        private LinkDefinition GetDefinitionByType(long linkTypeId)
        {
            lock (locker)
            {
                return definitions.FirstOrDefault(item => item.Id == linkTypeId);
            }
        }

        private LinkDefinition GetBackDefinition(string leftType, string relation, string rightType)
        {
            lock (locker)
            {
                // Matches on the BackLink name instead of Relation, and passes the types to Filter
                // in swapped order, because a back link's left type is the definition's RightType.
                var result = definitions.Where(item =>
                        item.BackLink != null && item.BackLink.Equals(relation, StringComparison.OrdinalIgnoreCase))
                    .Filter(rightType, leftType).FirstOrDefault();
                return result;
            }
        }

        /// <summary>
        /// The aliases are bracket-qualified table.column names such as "[table].[LeftId]", ready
        /// to paste into SQL.
        /// </summary>
        private Reference BuildReference(LinkDefinition def)
        {
            return new Reference
            {
                Id = def.Id,
                LeftType = def.LeftType,
                Relation = def.Relation,
                RightType = def.RightType,
                RightKey = def.RightKey,
                LeftKey = def.LeftKey,
                LinkTable = def.LinkTable,
                LeftIdAlias = "[" + def.LinkTable + "].[" + LinkValueProps.LeftId + "]",
                RightIdAlias = "[" + def.LinkTable + "].[" + LinkValueProps.RightId + "]",
                TypeIdAlias = "[" + def.LinkTable + "].[" + LinkValueProps.TypeId + "]",
                Flags = def.Flags,
                IsBackLink = false,
            };
        }

        /// <summary>
        /// Every side-specific value is swapped: LeftIdAlias points at the RightId column and the
        /// left and right types and keys trade places. Id stays the definition's Id, so a TypeId
        /// filter still matches the same rows.
        /// </summary>
        private Reference BuildBackReference(LinkDefinition def)
        {
            return new Reference
            {
                Id = def.Id,
                LeftType = def.RightType,
                Relation = def.BackLink,
                RightType = def.LeftType,
                LinkTable = def.LinkTable,
                LeftKey = def.RightKey,
                RightKey = def.LeftKey,
                LeftIdAlias = "[" + def.LinkTable + "].[" + LinkValueProps.RightId + "]",
                RightIdAlias = "[" + def.LinkTable + "].[" + LinkValueProps.LeftId + "]",
                TypeIdAlias = "[" + def.LinkTable + "].[" + LinkValueProps.TypeId + "]",
                Flags = def.Flags,
                IsBackLink = true,
            };
        }

        /// <summary>
        /// Reads every LinkDefinition row from storage. Rows that repeat the same left type, right
        /// type and relation, ignoring case, collapse into one entry.
        /// </summary>
        private async Task<HashSet<LinkDefinition>> LoadDefinitionsAsync()
        {
            var result = await commands.QueryAsync<LinkDefinition>(new global::Cyverex.ServiceManager.Storage.Contracts.SQL.Query("SELECT * FROM LinkDefinition", "LinkDefinition"));
            return new HashSet<LinkDefinition>(result, new DefinitionComparer());
        }

        /// <inheritdoc/>
        public string Name => "Links";

        /// <inheritdoc/>
        public async Task InitAsync(IDatabaseModeler modeler)
        {
            // Upgrades are registered before the tables are declared below.
            if (modeler.IsUpgradeInProgress)
            {
                await UpgradeAsync(modeler);
            }
            modeler.AddTable("LinkDefinition")
                .AddIdentity(LinkDefProps.Id)
                .AddGuid(LinkDefProps.UniqueId)
                .AddText(LinkDefProps.LeftType, 450)
                .AddText(LinkDefProps.RightType, 450)
                .AddText(LinkDefProps.Relation, 450)
                .AddText(LinkDefProps.BackLink)
                .AddText(LinkDefProps.LeftKey)
                .AddText(LinkDefProps.RightKey)
                .AddInt64(LinkDefProps.Flags)
                .AddText(LinkDefProps.Description)
                .AddText(LinkDefProps.LinkTable).AddUniqueIndex(LinkDefProps.UniqueId);
            // The unique index on the three defining columns is filtered to rows where all three
            // are non-null, so rows that leave any of them null are not checked against each
            // other.
            modeler.AddIndex("LinkDefinition", true, LinkDefProps.LeftType, LinkDefProps.RightType, LinkDefProps.Relation)
                .Condition("[" + LinkDefProps.LeftType + "] IS NOT NULL " +
                                   "AND [" + LinkDefProps.RightType + "] IS NOT NULL " +
                                   "AND [" + LinkDefProps.Relation + "] IS NOT NULL");
            
            // Only the default link table is declared here; other link tables are created through
            // CreateLinkTableAsync.
            ConfigureLinkTable(modeler, defaultLinkTable);

        }

        /// <summary>
        /// Uses its own modeler from modelerFactory under this storage's Name, and saves it at once
        /// instead of waiting for InitAsync.
        /// </summary>
        private async Task CreateLinkTableAsync(string name)
        {
            var modeler = modelerFactory.Create(Name);
            ConfigureLinkTable(modeler, name);
            await modeler.SaveAsync();
        }

        private void ConfigureLinkTable(IDatabaseModeler modeler, string tableName)
        {
            modeler.AddTable(tableName)
                .AddIdentity(LinkValueProps.Id)
                .AddGuid(LinkValueProps.LeftId)
                .AddGuid(LinkValueProps.RightId)
                .AddInt64(LinkValueProps.TypeId)
                .AddIndex(LinkValueProps.RightId)
                .AddIndex(LinkValueProps.TypeId);
            // Unique over (LeftId, TypeId, RightId), so a given link type between the same two ids
            // is stored at most once per table.
            modeler.AddIndex(tableName, true, LinkValueProps.LeftId, LinkValueProps.TypeId, LinkValueProps.RightId)
                .IgnoreDuplicates();
        }

        private async Task UpgradeAsync(IDatabaseModeler modeler)
        {
            var linkTables = (await LoadDefinitionsAsync()).Select(a=>a.LinkTable).Distinct().ToArray();
            // Registers three upgrades under keys 154, 180 and 205: the first through the
            // synchronous AddUpgrade, the other two through the awaited AddUpgradeAsync.
            modeler.AddUpgrade(154, UpgradeVersion153);
            await modeler.AddUpgradeAsync(180, UpgradeVersion179);
            await modeler.AddUpgradeAsync(205, UpgradeVersion204);
        }


        private void UpgradeVersion153(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("LinkDefinition")
                .AddText(LinkDefProps.LeftKey);
        }


        /// <summary>
        /// Sets IgnoreDuplicates on the (LeftId, TypeId, RightId) index of every link table named
        /// in the stored definitions.
        /// </summary>
        private async Task UpgradeVersion179(IDatabaseUpgrade upgrade)
        {
            foreach (var linkTable in await GetLinkTablesAsync())
            {
                upgrade.GetIndexByColumns(linkTable, LinkValueProps.LeftId, LinkValueProps.TypeId, LinkValueProps.RightId)
                    .IgnoreDuplicates();
            }
        }
        /// <summary>
        /// Drops the "description" column from every link table named in the stored definitions.
        /// </summary>
        private async Task UpgradeVersion204(IDatabaseUpgrade upgrade)
        {
            (await GetLinkTablesAsync()).ForEach(a => upgrade.GetTable(a).RemoveColumn("description"));
        }

        /// <summary>
        /// Table names come from a fresh read of the LinkDefinition table, not from the in-memory
        /// definitions, and repeated names appear once.
        /// </summary>
        private async Task<IEnumerable<string>> GetLinkTablesAsync()
        {
            return (await LoadDefinitionsAsync()).Select(a => a.LinkTable).Distinct().ToArray();
        }


        private static bool IsLinkRecordDefinition(LinkDefinition linkDef)
        {
            // A definition counts as a link record by the same rule as LinkExtension.IsRecordLink.
            return linkDef.IsRecordLink();
        }
    }
}
