/*
 * Links one left record to right records in a transaction, deletes or otherwise acts on link rows
 * that touch a set of records, and finds link rows by link type plus left or right IDs. Link and
 * both finders hold the maintenance lock for the link table while they use storage. The finders
 * build a SQL filter string and run it through the storage retry wrapper. CleanLinksAsync copies
 * the shared definitions under the locker. It then passes filter conditions and one transaction
 * scope to an operation supplied by the caller.
 */
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Configuration;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.SQL;
using Dapper;
using System.Dynamic;

namespace Cyverex.ServiceManager.Storage
{
    public partial class LinkService : ILinkService, IStorageInitializer
    {
        /// <summary>
        /// Returns the right IDs whose insert succeeded, after committing all inserts in one
        /// transaction. Every ID must parse as a Guid, or a FormatException is thrown before the
        /// commit.
        /// </summary>
        public async Task<IEnumerable<string>> Link(LinkRequest linkRequest, LinkDefinition linkDef)
        {
            var updatedRightIds = new List<string>();

            using (await this.maintenanceLock.AccessStorageAsync(linkDef.LinkTable))
            {
                using var scope = await this.commands.CreateTransactionScopeAsync();
                var transaction = scope.Instance;
                var rightIds = linkRequest.RightIds;
                var leftId = Guid.Parse(linkRequest.LeftId);
                // A definition without the MultiValue flag first clears the left record's existing
                // link, passing only the first right ID. If the right ID list is empty, nothing is
                // cleaned or inserted, and an empty list is returned after the commit.
                if (!linkDef.Flags.HasFlag(LinkFlags.MultiValue) && rightIds.Any())
                {
                    await this.CleanSingleValueLinkAsync(leftId, Guid.Parse(rightIds.First()), linkDef.LinkTable, linkDef.Id, transaction);
                }

                foreach (var rightId in rightIds)
                {
                    // Right IDs for which InsertLinkAsync returns false are left out of the
                    // result.
                    if (await this.InsertLinkAsync(linkDef.LinkTable, leftId, Guid.Parse(rightId), linkDef.Id, transaction))
                    {
                        updatedRightIds.Add(rightId);
                    }
                }

                // The commit runs inside the lock block, so the lock is released only after the
                // writes are committed.
                transaction.Commit();
                return updatedRightIds;
            }
        }

        /// <summary>
        /// Rows that DefinitionComparer treats as equal collapse into one set entry.
        /// </summary>
        private async Task<HashSet<LinkDefinition>> GetExistingLinkDefinitionsAsync()
        {
            return new HashSet<LinkDefinition>(
                await this.commands.QueryAsync<LinkDefinition>(new Query("SELECT * FROM LinkDefinition", "LinkDefinition")),
                new DefinitionComparer());
        }

        /// <summary>
        /// Returns the sum of the counts that the operation returns, one call per matching
        /// definition, all sharing the caller's transaction scope.
        /// </summary>
        private async Task<long> CleanLinksAsync(string type, Guid[] ids, SimpleCommandConditionOperation operation, IScopedService<ITransactionScope> scope)
        {
            LinkDefinition[] leftDefinitions = null;
            LinkDefinition[] rightDefinitions = null;
            // The matching definitions are copied to arrays under the lock, so the loops below do
            // not read the shared collection while it may change.
            lock (this.locker)
            {
                leftDefinitions = this.definitions.Where(d => d.LeftType == type).ToArray();
                rightDefinitions = this.definitions.Where(d => d.RightType == type).ToArray();
            }

            long affected = 0;

            // A type with no definitions on either side returns 0 without calling the operation.
            if (!leftDefinitions.Any() && !rightDefinitions.Any())
            {
                return affected;
            }

            // The grouping only orders the definitions by link table; each definition still gets
            // its own operation call.
            foreach (var linkTable in leftDefinitions.GroupBy(l => l.LinkTable))
            {
                foreach (var definition in linkTable)
                {
                    var filter = new SimpleCommandCondition[]
                    {
                        new()
                        {
                            // The filter matches rows of this definition's type whose left ID is
                            // in the list. For example, IDs x and y produce the value "('x', 'y')"
                            // for an IN condition.
                            Key = LinkValueProps.TypeId,
                            KeyValue = definition.Id.ToString()
                        },
                        new()
                        {
                            Expression = ConditionExpression.In,
                            Key = LinkValueProps.LeftId,
                            KeyValue = string.Concat("(", string.Join(", ", ids.Select(id => $"'{id}'")), ")")
                        }
                    };

                    affected += await operation(filter, definition.LinkTable, scope);
                }
            }

            // The same as above, matching on RightId. A definition whose left and right types are
            // both this type is processed in both loops.
            foreach (var linkTable in rightDefinitions.GroupBy(l => l.LinkTable))
            {
                foreach (var definition in linkTable)
                {
                    var filter = new SimpleCommandCondition[]
                    {
                        new()
                        {
                            Key = LinkValueProps.TypeId,
                            KeyValue = definition.Id.ToString()
                        },
                        new()
                        {
                            Expression = ConditionExpression.In,
                            Key = LinkValueProps.RightId,
                            KeyValue = string.Concat("(", string.Join(", ", ids.Select(id => $"'{id}'")), ")")
                        }
                    };

                    affected += await operation(filter, definition.LinkTable, scope);
                }
            }

            return affected;
        }

        /// <summary>
        /// An empty or null reference list returns an empty array. All references must share one
        /// link table, or NotSupportedException is thrown.
        /// </summary>
        public async Task<ReferenceValue[]> FindReferences(string[] leftIds, params Reference[] references)
        {
            if(references == null || !references.Any())
            {
                return Array.Empty<ReferenceValue>();
            }

            var targets = references.Select(item => item.LinkTable).Distinct();
            if(targets.Count() > 1)
            {
                // this would potentially lead to a scan for each table
                throw new NotSupportedException();
            }

            var targetTable = targets.First();
            // For reference IDs 3 and 5 and one left ID p, the filter reads "(TypeId=3 OR
            // TypeId=5) AND (LeftId=<converted p>)", with the column names taken from
            // LinkValueProps.
            var idFilter = string.Concat("(", string.Join(" OR ", references.Select(item => $"{LinkValueProps.TypeId}={item.Id}")), ") AND ");
            idFilter = string.Concat(idFilter, "(", string.Join(" OR ", leftIds.Select(item => $"{LinkValueProps.LeftId}={this.keyConverter.ToFilterValue(item)}")), ")");

            // The lock is taken inside the retried delegate, so each attempt gets the lock afresh
            // and releases it when that attempt ends.
            return await this.storageRetry.ExecuteAsync(async () =>
            {
                using var _ = await this.maintenanceLock.AccessStorageAsync(targetTable);
                var propertyNames = $"{LinkValueProps.Id}, {LinkValueProps.LeftId}, {LinkValueProps.RightId}, {LinkValueProps.TypeId}";
                var foundValues = await this.commands.CreateQueryRequest().QueryAsync<LinkValue>(new Query($"SELECT {propertyNames} FROM {targetTable} WHERE {idFilter}", targetTable));
                // The "N" format writes each Guid as 32 hex digits without hyphens.
                return foundValues.Select(item => new ReferenceValue
                {
                    Id = item.Id,
                    LeftId = item.LeftId.ToString("N"),
                    RightId = item.RightId.ToString("N"),
                    TypeId = item.TypeId
                })
                .ToArray();
            });
        }

        /// <summary>
        /// Works like FindReferences, except the second filter group matches RightId against the
        /// given right IDs.
        /// </summary>
        public async Task<ReferenceValue[]> FindReferencesByRight(string[] rightIds, params Reference[] references)
        {
            if (references == null || !references.Any())
            {
                return Array.Empty<ReferenceValue>();
            }

            var targets = references.Select(item => item.LinkTable).Distinct();
            if (targets.Count() > 1)
            {
                // this would potentially lead to a scan for each table
                throw new NotSupportedException();
            }

            var targetTable = targets.First();
            var idFilter = string.Concat("(", string.Join(" OR ", references.Select(item => $"{LinkValueProps.TypeId}={item.Id}")), ") AND ");
            idFilter = string.Concat(idFilter, "(", string.Join(" OR ", rightIds.Select(item => $"{LinkValueProps.RightId}={this.keyConverter.ToFilterValue(item)}")), ")");

            return await this.storageRetry.ExecuteAsync(async () =>
            {
                using var _ = await this.maintenanceLock.AccessStorageAsync(targetTable);
                var propertyNames = $"{LinkValueProps.Id}, {LinkValueProps.LeftId}, {LinkValueProps.RightId}, {LinkValueProps.TypeId}";
                var foundValues = await this.commands.CreateQueryRequest().QueryAsync<LinkValue>(new Query($"SELECT {propertyNames} FROM {targetTable} WHERE {idFilter}", targetTable));
                return foundValues.Select(item => new ReferenceValue
                {
                    Id = item.Id,
                    LeftId = item.LeftId.ToString("N"),
                    RightId = item.RightId.ToString("N"),
                    TypeId = item.TypeId
                })
                .ToArray();
            });
        }
    }
}
