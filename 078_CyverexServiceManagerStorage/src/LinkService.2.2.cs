/*
 * Queries, creates and deletes links between entities, and declares the tables that store them.
 * Query methods build a SQL filter over one link table and run it inside storageRetry while
 * holding maintenanceLock on that table. The lookup helpers read the shared definitions collection
 * under locker and match a definition directly or from its back-link side. Link creation uses the
 * direct definition first and falls back to the back-link one. InitAsync runs version upgrades
 * before declaring the LinkDefinition table and the default link table.
 */
using CsvHelper;
using Ensure.That;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using MoreLinq.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using System.Collections.Concurrent;

namespace Cyverex.ServiceManager.Storage
{
    public partial class LinkService : ILinkService, IStorageInitializer
    {
        /// <summary>
        /// Returns the links of the given definitions whose LeftId is in leftIds. All references
        /// must name the same LinkTable, or NotSupportedException is thrown. Guids come back in "N"
        /// format, which is 32 hex digits with no hyphens.
        /// </summary>
        public async Task<ReferenceValue[]> QueryLinksAsync(IEnumerable<Reference> references, IEnumerable<string> leftIds)
        {
            // A null or empty references list returns an empty array before any storage work.
            if (references == null
                || !references.Any())
            {
                return Array.Empty<ReferenceValue>();
            }

            // This sequence is deferred, so Count and First each enumerate references again.
            // Distinct uses default string equality, so table names that differ only in case count
            // as two tables.
            var uniqueTable = references
                .Select(item => item.LinkTable)
                .Distinct();

            // Example: tables "A" and "A" give one table and the query goes on, while "A" and "B"
            // throw.
            if (uniqueTable.Count() > 1)
            {
                throw new NotSupportedException();
            }

            var targetTable = uniqueTable.First();
            // The filter has the shape "(TypeId=a OR TypeId=b) AND (LeftId=x OR LeftId=y)". Type
            // ids are numeric, so they go in as they are, while left ids are formatted by
            // keyConverter. An empty leftIds returns no links without querying.
            var idFilter = "(" + string.Join(" OR ", references.Select(item => $"{Constants.LinkValueProps.TypeId}={item.Id}")) + ") AND ";

            // references is null-checked but leftIds is not, and LINQ Any throws
            // ArgumentNullException when leftIds is null.
            if (!leftIds.Any())
            {
                return Array.Empty<ReferenceValue>();
            }

            // Example: leftIds ["x","y"] add "(LeftId=X OR LeftId=Y)", where X and Y are the
            // values keyConverter.ToFilterValue returns.
            idFilter += "(" + string.Join(" OR ", leftIds.Select(item => $"{Constants.LinkValueProps.LeftId}={keyConverter.ToFilterValue(item)}")) + ")";

            // Lock acquisition and the query are both inside the retried delegate, so every
            // attempt takes the table lock again and reruns the query.
            return await storageRetry.ExecuteAsync(async () =>
            {
                // The lock is released only after ToArray has fully read the rows, so no rows are
                // read once the lock is gone.
                using (await maintenanceLock.AccessStorageAsync(targetTable))
                {
                    var properties = string.Join(", ", Constants.LinkValueProps.Id, Constants.LinkValueProps.LeftId, Constants.LinkValueProps.RightId, Constants.LinkValueProps.TypeId);
                    var query = new Query($"SELECT {properties} FROM {targetTable} WHERE {idFilter}", targetTable);
                    var rows = await commands.CreateQueryRequest().QueryAsync<LinkValue>(query);

                    return rows
                    .Select(item => new ReferenceValue()
                    {
                        Id = item.Id,
                        LeftId = item.LeftId.ToString("N"),
                        RightId = item.RightId.ToString("N"),
                        TypeId = item.TypeId,
                    })
                    .ToArray();
                }
            });
        }

        /// <summary>
        /// Same as QueryLinksAsync, except the id filter is on RightId. It finds links that point
        /// at the given targets.
        /// </summary>
        public async Task<ReferenceValue[]> QueryRightLinksAsync(IEnumerable<Reference> references, IEnumerable<string> rightIds)
        {
            if (references == null
                || !references.Any())
            {
                return Array.Empty<ReferenceValue>();
            }

            var uniqueTable = references
                .Select(item => item.LinkTable)
                .Distinct();

            if (uniqueTable.Count() > 1)
            {
                throw new NotSupportedException();
            }

            var targetTable = uniqueTable.First();
            var idFilter = "(" + string.Join(" OR ", references.Select(item => $"{Constants.LinkValueProps.TypeId}={item.Id}")) + ") AND ";

            if (!rightIds.Any())
            {
                return Array.Empty<ReferenceValue>();
            }

            idFilter += "(" + string.Join(" OR ", rightIds.Select(item => $"{Constants.LinkValueProps.RightId}={keyConverter.ToFilterValue(item)}")) + ")";

            return await storageRetry.ExecuteAsync(async () =>
            {
                using (await maintenanceLock.AccessStorageAsync(targetTable))
                {
                    var properties = string.Join(", ", Constants.LinkValueProps.Id, Constants.LinkValueProps.LeftId, Constants.LinkValueProps.RightId, Constants.LinkValueProps.TypeId);
                    var query = new Query($"SELECT {properties} FROM {targetTable} WHERE {idFilter}", targetTable);
                    var rows = await commands.CreateQueryRequest().QueryAsync<LinkValue>(query);

                    return rows
                    .Select(item => new ReferenceValue()
                    {
                        Id = item.Id,
                        LeftId = item.LeftId.ToString("N"),
                        RightId = item.RightId.ToString("N"),
                        TypeId = item.TypeId,
                    })
                    .ToArray();
                }
            });
        }

        /// <summary>
        /// Two definitions are equal when LeftType, RightType and Relation match ignoring case; Id,
        /// BackLink, keys and LinkTable play no part. Two null fields count as equal.
        /// </summary>
        private class DefinitionComparer : IEqualityComparer<LinkDefinition>
        {
            public bool Equals(LinkDefinition x, LinkDefinition y)
            {
                return string.Equals(x.LeftType, y.LeftType, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.RightType, y.RightType, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Relation, y.Relation, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// A null field adds 0. Because the three hashes are added, swapping LeftType and
            /// RightType gives the same hash, but Equals still tells the two apart.
            /// </summary>
            public int GetHashCode(LinkDefinition obj)
            {
                return (obj.LeftType?.ToLower().GetHashCode() ?? 0)
                    + (obj.RightType?.ToLower().GetHashCode() ?? 0)
                    + (obj.Relation?.ToLower().GetHashCode() ?? 0);
            }
        }

        /// <summary>
        /// Deletes links that were stored from the other side. For each right id it deletes the
        /// stored link rightId -&gt; LeftId, and returns the right ids where something was deleted.
        /// Example: LeftId L with RightIds [a,b], where only a-&gt;L exists, returns [a].
        /// </summary>
        private async Task<IEnumerable<string>> DeleteBackLinkAsync(LinkRequest backLinkRequest, LinkDefinition backLinkDef)
        {
            var result = new List<string>();

            foreach (var rightId in backLinkRequest.RightIds)
            {
                var directRequest = new LinkRequest()
                {
                    LeftId = rightId,
                    LeftType = backLinkDef.LeftType,
                    RightType = backLinkDef.RightType,
                    Relation = backLinkDef.Relation,
                    RightIds = new[] { backLinkRequest.LeftId },
                };

                // Each right id is its own retry unit, so a retried failure does not repeat
                // deletions that already succeeded.
                var deleted = await storageRetry.ExecuteAsync(() => DeleteDirectLinkRetriableAsync(directRequest, backLinkDef));

                if (deleted.Any())
                {
                    result.Add(rightId);
                }
            }

            return result;
        }

        /// <summary>
        /// definitions is shared state, so it is read under locker. Relation is matched ignoring
        /// case and Filter narrows by the types. The result is the first match, or null when there
        /// is none.
        /// </summary>
        private LinkDefinition GetDefinition(string leftType, string relation, string rightType)
        {
            lock (locker)
            {
                return definitions
                    .Where(item => item.Relation.Equals(relation, StringComparison.OrdinalIgnoreCase))
                    .Filter(leftType, rightType)
                    .FirstOrDefault();
            }
        }
        
        /// <summary>
        /// Returns the definition whose Id equals the TypeId stored in link rows, or null.
        /// </summary>
        private LinkDefinition GetDefinitionByType(long linkTypeId)
        {
            lock (locker)
            {
                return definitions
                    .FirstOrDefault(item => item.Id == linkTypeId);
            }
        }

        /// <summary>
        /// Matches a definition by its BackLink name and passes the types swapped to Filter,
        /// because the request's left type is the definition's right type.
        /// </summary>
        private LinkDefinition GetBackDefinition(string leftType, string relation, string rightType)
        {
            lock (locker)
            {
                return definitions
                    .Where(item => item.BackLink != null && item.BackLink.Equals(relation, StringComparison.OrdinalIgnoreCase))
                    .Filter(rightType, leftType)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// The aliases take the bracketed form [table].[column], for example [Links1].[LeftId] when
        /// the table is Links1.
        /// </summary>
        private Reference BuildReference(LinkDefinition def)
        {
            return new Reference()
            {
                Id = def.Id,
                LeftType = def.LeftType,
                Relation = def.Relation,
                RightType = def.RightType,
                RightKey = def.RightKey,
                LeftKey = def.LeftKey,
                LinkTable = def.LinkTable,
                LeftIdAlias = $"[{def.LinkTable}].[{Constants.LinkValueProps.LeftId}]",
                RightIdAlias = $"[{def.LinkTable}].[{Constants.LinkValueProps.RightId}]",
                TypeIdAlias = $"[{def.LinkTable}].[{Constants.LinkValueProps.TypeId}]",
                Flags = def.Flags,
                IsBackLink = false,
            };
        }

        /// <summary>
        /// Left and right are swapped for types, keys and id aliases, so LeftIdAlias points at the
        /// RightId column. Id keeps the definition's Id, so the TypeId filter is the same for both
        /// directions. Relation becomes the BackLink name.
        /// </summary>
        private Reference BuildBackReference(LinkDefinition def)
        {
            return new Reference()
            {
                Id = def.Id,
                LeftType = def.RightType,
                Relation = def.BackLink,
                RightType = def.LeftType,
                LinkTable = def.LinkTable,
                LeftKey = def.RightKey,
                RightKey = def.LeftKey,
                LeftIdAlias = $"[{def.LinkTable}].[{Constants.LinkValueProps.RightId}]",
                RightIdAlias = $"[{def.LinkTable}].[{Constants.LinkValueProps.LeftId}]",
                TypeIdAlias = $"[{def.LinkTable}].[{Constants.LinkValueProps.TypeId}]",
                Flags = def.Flags,
                IsBackLink = true,
            };
        }

        /// <summary>
        /// Storage name. CreateLinkTableAsync also passes it to modelerFactory.Create.
        /// </summary>
        public string Name
        {
            get
            {
                return "Links";
            }
        }

        /// <summary>
        /// When an upgrade is in progress, the upgrade steps are registered before the current
        /// schema is declared.
        /// </summary>
        public async Task InitAsync(IDatabaseModeler modeler)
        {
            if (modeler.IsUpgradeInProgress)
            {
                await UpgradeAsync(modeler);
            }

            // Only LeftType, RightType and Relation are capped at 450 characters. They are the
            // columns of the unique index below.
            modeler.AddTable("LinkDefinition")
                .AddIdentity(Constants.LinkDefProps.Id)
                .AddGuid(Constants.LinkDefProps.UniqueId)
                .AddText(Constants.LinkDefProps.LeftType, maxLength: 450, nullable: true)
                .AddText(Constants.LinkDefProps.RightType, maxLength: 450, nullable: true)
                .AddText(Constants.LinkDefProps.Relation, maxLength: 450, nullable: true)
                .AddText(Constants.LinkDefProps.BackLink, nullable: true)
                .AddText(Constants.LinkDefProps.LeftKey, nullable: true)
                .AddText(Constants.LinkDefProps.RightKey, nullable: true)
                .AddInt64(Constants.LinkDefProps.Flags)
                .AddText(Constants.LinkDefProps.Description, nullable: true)
                .AddText(Constants.LinkDefProps.LinkTable, nullable: true)
                .AddUniqueIndex(Constants.LinkDefProps.UniqueId);

            // The unique index is filtered, so it applies only when all three columns are
            // non-null. Rows with any null among them may repeat.
            modeler.AddIndex("LinkDefinition", unique: true, columns: new[] { Constants.LinkDefProps.LeftType, Constants.LinkDefProps.RightType, Constants.LinkDefProps.Relation })
                .Condition($"[{Constants.LinkDefProps.LeftType}] IS NOT NULL AND [{Constants.LinkDefProps.RightType}] IS NOT NULL AND [{Constants.LinkDefProps.Relation}] IS NOT NULL");

            ConfigureLinkTable(modeler, defaultLinkTable);
        }

        /// <summary>
        /// Uses its own modeler and saves it at once, so a new link table exists as soon as this
        /// call completes.
        /// </summary>
        private async Task CreateLinkTableAsync(string name)
        {
            var modeler = modelerFactory.Create(Name);

            ConfigureLinkTable(modeler, name);
            
            await modeler.SaveAsync();
        }

        private void ConfigureLinkTable(IDatabaseModeler modeler, string tableName)
        {
            // TypeId holds a LinkDefinition Id, as the query filters built from Reference.Id show.
            modeler.AddTable(tableName)
                .AddIdentity(Constants.LinkValueProps.Id)
                .AddGuid(Constants.LinkValueProps.LeftId)
                .AddGuid(Constants.LinkValueProps.RightId)
                .AddInt64(Constants.LinkValueProps.TypeId)
                .AddIndex(Constants.LinkValueProps.RightId)
                .AddIndex(Constants.LinkValueProps.TypeId);

            // Unique over (LeftId, TypeId, RightId) and marked to ignore duplicates, so the same
            // link triple cannot be stored twice.
            modeler.AddIndex(tableName, unique: true, columns: new[] { Constants.LinkValueProps.LeftId, Constants.LinkValueProps.TypeId, Constants.LinkValueProps.RightId })
                .IgnoreDuplicates();
        }

        private async Task UpgradeAsync(IDatabaseModeler modeler)
        {
            var definitions = await LoadDefinitionsAsync();
            var linkTables = definitions.Select(a => a.LinkTable).Distinct().ToArray();

            // Upgrades are registered in ascending version order. The first one is synchronous and
            // the other two are awaited.
            modeler.AddUpgrade(154, UpgradeVersion153);

            await modeler.AddUpgradeAsync(180, UpgradeVersion179);

            await modeler.AddUpgradeAsync(205, UpgradeVersion204);
        }

        private void UpgradeVersion153(IDatabaseUpgrade upgrade)
        {
            // Adds the LeftKey column to LinkDefinition.
            upgrade.GetTable("LinkDefinition").AddText(Constants.LinkDefProps.LeftKey, nullable: true);
        }

        private async Task UpgradeVersion179(IDatabaseUpgrade upgrade)
        {
            // The table list comes from stored definitions, so every table named by any definition
            // is covered, including the default one if a definition names it.
            var linkTables = await GetLinkTablesAsync();

            foreach (var item in linkTables)
            {
                // Marks the existing (LeftId, TypeId, RightId) index of each table to ignore
                // duplicates, matching ConfigureLinkTable.
                upgrade.GetIndexByColumns(item, new[] { Constants.LinkValueProps.LeftId, Constants.LinkValueProps.TypeId, Constants.LinkValueProps.RightId }).IgnoreDuplicates();
            }
        }

        private async Task UpgradeVersion204(IDatabaseUpgrade upgrade)
        {
            (await GetLinkTablesAsync())
            .ForEach(a =>
            {
                // Drops the "description" column from each link table.
                upgrade.GetTable(a).RemoveColumn("description");
            });
        }

        private async Task<IEnumerable<string>> GetLinkTablesAsync()
        {
            var linkDefs = await LoadDefinitionsAsync();

            // Table names are de-duplicated case-sensitively, after definitions equal under
            // DefinitionComparer have already collapsed in the HashSet.
            return linkDefs.Select(a => a.LinkTable).Distinct().ToArray();
        }

        /// <summary>
        /// True only when none of RelationMap, Backward or Forward is set.
        /// </summary>
        private static bool IsLinkRecordDefinition(LinkDefinition linkDef)
        {
            return !linkDef.Flags.HasFlag(LinkFlags.RelationMap)
                && !linkDef.Flags.HasFlag(LinkFlags.Backward)
                && !linkDef.Flags.HasFlag(LinkFlags.Forward);
        }

        /// <summary>
        /// Empty RightIds only logs and returns an empty array. Otherwise a direct definition wins
        /// over a back-link one. Example: if only a definition whose BackLink is "owner" exists, a
        /// request with Relation "owner" goes to CreateBackLinksAsync with the types swapped. With
        /// neither match, MissingRelationException is thrown.
        /// </summary>
        public async Task<IEnumerable<string>> CreateLinksAsync(LinkRequest linkRequest)
        {
            if (!linkRequest.RightIds.Any())
            {
                logger.Info($"No right links are specified. {linkRequest.LeftType}:{linkRequest.Relation}");
                return Array.Empty<string>();
            }

            var directLinkDef = GetDefinition(linkRequest.LeftType, linkRequest.Relation, linkRequest.RightType);

            if (directLinkDef != null)
            {
                return await InsertLinksAsync(linkRequest, directLinkDef);
            }

            var backLinkDef = GetBackDefinition(linkRequest.LeftType, linkRequest.Relation, linkRequest.RightType);

            if (backLinkDef != null)
            {
                return await CreateBackLinksAsync(linkRequest, backLinkDef);
            }

            throw new MissingRelationException();
        }

        /// <summary>
        /// Reads every LinkDefinition row. Rows equal by types and relation, ignoring case,
        /// collapse to the first one read.
        /// </summary>
        private async Task<HashSet<LinkDefinition>> LoadDefinitionsAsync()
        {
            return new HashSet<LinkDefinition>(
                await commands.QueryAsync<LinkDefinition>(new Query("SELECT * FROM LinkDefinition", "LinkDefinition")),
                new DefinitionComparer());
        }
    }
}
