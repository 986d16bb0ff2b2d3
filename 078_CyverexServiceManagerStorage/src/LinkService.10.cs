/*
 * Manages typed link definitions, which relate a left type to a right type through a named
 * relation and an optional back-link name, and stores the link rows between record ids in SQL link
 * tables. Definitions live in an in-memory set guarded by a lock. RegisterDefinitionsAsync is the
 * only place that assigns that set, so it must finish before any lookup or link call. A request is
 * resolved first against a direct definition and then against a definition whose back-link
 * matches, in which case each pair is reversed and stored in the direct direction. Writes run
 * through the retry helper, inside a maintenance access keyed by link table or record id, in a
 * transaction that is committed last. InitAsync creates or upgrades the definition table and the
 * default link table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Storage.Extensions;

namespace Cyverex.ServiceManager.Storage
{
    /// <summary>
    /// Serves both link operations (ILinkService) and schema setup (IStorageInitializer), so one
    /// instance owns the definition cache and the tables it describes.
    /// </summary>
    public class LinkService : ILinkService, IStorageInitializer
    {
        private readonly log4net.ILog logger;
        private readonly IFactory<ILinkDefintionBuilder> linkDefBuiders;
        private readonly IKeyConverter keyConverter;
        private readonly IDatabaseCommands commands;
        /// <summary>
        /// Set built by LoadDefinitionsAsync with DefinitionComparer, so entries are unique by left
        /// type, right type and relation, ignoring case. It is null until RegisterDefinitionsAsync
        /// assigns it, and every read and write outside registration takes locker.
        /// </summary>
        private HashSet<LinkDefinition> definitions;
        /// <summary>
        /// Guards the definitions set; lookups copy what they need out of the set under it so that
        /// storage calls run without holding it.
        /// </summary>
        private readonly object locker = new object();
        private readonly IStorageErrorRetry storageRetry;
        private readonly IStorageErrorTranslator errorTranslator;
        /// <summary>
        /// Its AccessStorageAsync returns a disposable handle. Writes key it by link table name,
        /// per-record operations by the record id, and registration by null.
        /// </summary>
        private readonly IStorageAccessor maintenanceLock;
        /// <summary>
        /// Table used when a record-link definition names no table; InitAsync always ensures this
        /// table exists.
        /// </summary>
        private readonly string defaultLinkTable = "Links";

        public LinkService(IDatabaseCommands commands,
                          IKeyConverter keyConverter,
                          IFactory<ILinkDefintionBuilder> linkDefBuiders,
                          IStorageErrorTranslator errorTranslator,
                          IStorageAccessor maintenanceLock,
                          IStorageErrorRetry storageRetry,
                          log4net.ILog logger)
        {
            this.logger = logger;
            this.storageRetry = storageRetry;
            this.keyConverter = keyConverter;
            this.commands = commands;
            this.linkDefBuiders = linkDefBuiders;
            this.errorTranslator = errorTranslator;
            this.maintenanceLock = maintenanceLock;
        }

        /// <summary>
        /// Returns the right ids that actually got a new link row; for definitions without a link
        /// table it returns every requested right id, since nothing is stored.
        /// </summary>
        public async Task<IEnumerable<string>> CreateLinksAsync(LinkRequest linkRequest)
        {
            // An empty request returns before any definition is looked up, so an unknown relation
            // is not reported in this case.
            if (!linkRequest.RightIds.Any())
            {
                logger.Info($"No right links are specified. {linkRequest.LeftType}:{linkRequest.Relation}");
                return Array.Empty<string>();
            }

            // A direct definition wins over a back definition when both could match the same left
            // type, relation and right type.
            var definition = GetDefinition(linkRequest.LeftType, linkRequest.Relation, linkRequest.RightType);
            
            if (definition != null)
                return await InsertLinksAsync(linkRequest, definition);

            // Here the relation is a back-link name and the request's right type is the
            // definition's left type, so links are stored reversed.
            var backDefinition = GetBackDefinition(linkRequest.LeftType, linkRequest.Relation, linkRequest.RightType);

            if (backDefinition != null)
                return await CreateBackLinksAsync(linkRequest, backDefinition);

            // Reached only when neither a direct nor a back definition matches the three names.
            throw new MissingRelationException();
        }

        /// <summary>
        /// Inserts pre-resolved (left id, right id, type id) rows grouped by link table, with one
        /// bulk copy and one retried transaction per table.
        /// </summary>
        public async Task CreateBulkLinksAsync(BulkLinkRequest bulkLinkRequest)
        {
            // A null or empty id list is logged and ignored.
            if (bulkLinkRequest.Ids == null || !bulkLinkRequest.Ids.Any())
            {
                logger.Info("No bulk links are specified.");
                return;
            }

            // Maps a link table name to all rows destined for it, so types that share a table are
            // written with one copy request.
            var groups = new Dictionary<string, List<LinkIds>>();
            // One flag for the whole request: once any single-valued type sets it, every table
            // group deletes the current rows for each of its left id and type pairs before
            // copying.
            var cleanCurrentLinkValues = false;
            foreach (var typeGroup in bulkLinkRequest.Ids.GroupBy(c => c.TypeId))
            {
                // Rows whose type id does not map to a record-link definition are skipped and
                // never written.
                var definition = GetDefinitionByType(typeGroup.Key);
                if (definition.IsRecordLink())
                {
                    if (!bulkLinkRequest.NoConsistencyCheck && !definition.Flags.HasFlag(LinkFlags.Multivalue))
                    {
                        // For a single-valued type each left id may appear once; for example two
                        // rows with type 5 and the same left id make the whole request fail before
                        // anything is written.
                        if (typeGroup.GroupBy(c => c.LeftId).Where(c => c.Count() > 1).Any())
                        {
                            logger.Error($"Several links for a single value property. {definition}");
                            throw new NotSupportedException();
                        }

                        cleanCurrentLinkValues = true;
                    }

                    // First type for a table copies its rows into a new list; later types on the
                    // same table append to that list.
                    if (!groups.TryGetValue(definition.LinkTable, out var group))
                    {
                        group = new List<LinkIds>(typeGroup);
                        groups.TryAdd(definition.LinkTable, group);
                    }
                    else
                    {
                        group.AddRange(typeGroup);
                    }
                }
            }

            foreach (var tableGroup in groups)
            {
                // Each table is its own retried transaction, so if a later table fails, the tables
                // already processed stay committed.
                await storageRetry.ExecuteAsync(() => 
                        InsertBulkLinksRetriableAsync(tableGroup.Value, tableGroup.Key, cleanCurrentLinkValues));
            }
        }

        /// <summary>
        /// Returns the right ids whose rows were removed; a direct request with no right ids
        /// removes every link of that type from the left id and returns an empty list.
        /// </summary>
        public async Task<IEnumerable<string>> DeleteLinkAsync(LinkRequest request)
        {
            var definition = GetDefinition(request.LeftType, request.Relation, request.RightType);

            if (definition != null)
            {
                // Direct deletes run as one retried transaction covering all right ids.
                return await storageRetry.ExecuteAsync(() => 
                                DeleteDirectLinkRetriableAsync(request, definition));
            }

            var backDefinition = GetBackDefinition(request.LeftType, request.Relation, request.RightType);

            // Back deletes reverse each pair and retry each one separately.
            if (backDefinition != null)
                return await DeleteBackLinkAsync(request, backDefinition);

            throw new MissingRelationException();
        }

        /// <summary>
        /// Removes every link row in which the record appears, as left id of definitions whose left
        /// type is the given type and as right id of those whose right type is.
        /// </summary>
        public async Task DeleteAllLinksAsync(string type, Guid id)
        {
            LinkDefinition[] leftLinks = null;
            LinkDefinition[] rightLinks = null;
            // The matching definitions are copied to arrays under the lock so that the database
            // work runs without holding it.
            lock (locker)
            {
                leftLinks = definitions.Where(item => item.LeftType == type && item.IsRecordLink()).ToArray();
                rightLinks = definitions.Where(item => item.RightType == type && item.IsRecordLink()).ToArray();
            }

            // The whole delete is one retried transaction keyed by the record id.
            await storageRetry.ExecuteAsync(() => 
                            DeleteAllLinksRetriableAsync(id, leftLinks, rightLinks));
        }

        /// <summary>
        /// Calls the supplied operation once for each record-link definition touching the type,
        /// with conditions on type id and on LeftId or RightId, and returns the sum of the counts
        /// it reports. The caller's scope is passed through unchanged, so this method neither opens
        /// nor commits a transaction.
        /// </summary>
        public async Task<long> PerformLinksOperationAsync(string type, 
                                                           IEnumerable<Guid> ids, 
                                                           ITransactionScope scope, 
                                                           Func<IEnumerable<CommandCondition>, string, ITransactionScope, Task<long>> operation)
        {
            LinkDefinition[] leftLinks = null;
            LinkDefinition[] rightLinks = null;

            lock (locker)
            {
                leftLinks = definitions.Where(item => item.LeftType == type && item.IsRecordLink()).ToArray();
                rightLinks = definitions.Where(item => item.RightType == type && item.IsRecordLink()).ToArray();
            }

            var recordsAffected = (long)0;
            // With no matching definitions the operation is never called and the result is 0.
            if (leftLinks.Any() || rightLinks.Any())
            {
                // Grouping by table only orders the calls; each definition still gets its own
                // call.
                foreach (var group in leftLinks.GroupBy(l => l.LinkTable))
                {
                    foreach (var t in group)
                    {
                        // The IN value is built from the ids; for two ids a and b it reads ('a',
                        // 'b').
                        var conditions = new[]
                            {
                                new CommandCondition { Key = "TypeId", KeyValue = t.Id.ToString() },
                                new CommandCondition { Key = "LeftId", Expression = ConditionExpression.In, KeyValue = $"({string.Join(", ", ids.Select(id => $"'{id}'"))})"}
                            };

                        recordsAffected += await operation(conditions, t.LinkTable, scope);
                    }
                }

                // Same as above from the right side: rows where the record is the right id of a
                // definition whose right type matches.
                foreach (var group in rightLinks.GroupBy(l => l.LinkTable))
                {
                    foreach (var t in group)
                    {
                        var conditions = new[]
                            {
                                new CommandCondition { Key = "TypeId", KeyValue = t.Id.ToString() },
                                new CommandCondition { Key = "RightId", Expression = ConditionExpression.In, KeyValue = $"({string.Join(", ", ids.Select(id => $"'{id}'"))})"}
                            };

                        recordsAffected += await operation(conditions, t.LinkTable, scope);
                    }
                }
            }

            return recordsAffected;
        }

        /// <summary>
        /// Transactional variant for many ids: deletes through the caller's scope and returns the
        /// total rows removed; committing is left to the caller.
        /// </summary>
        public async Task<long> DeleteAllLinksAsync(string type, 
                                                    IEnumerable<Guid> ids, 
                                                    ITransactionScope scope)
        {
            // Captured by the lambda so that one delete request is created on first use and shared
            // by every table and definition.
            IDeleteRequest request = null;

            return await PerformLinksOperationAsync(type, ids, scope, async (conditions, table, scope) =>
            {
                if (request == null)
                    request = commands.CreateDeleteRequest();

                return await request.ExecuteAsync(conditions, table, scope);
            });
        }

        /// <summary>
        /// Performs the single-record delete from DeleteAllLinksAsync; the record id keys the
        /// maintenance access, and all tables change in one transaction.
        /// </summary>
        private async Task DeleteAllLinksRetriableAsync(Guid id, 
                                                        LinkDefinition[] leftLinks, 
                                                        LinkDefinition[] rightLinks)
        {
            using (await maintenanceLock.AccessStorageAsync(id.ToString()))
            {
                using (var scope = await commands.CreateTransactionScopeAsync())
                {
                    // One delete request is reused for every definition within this transaction.
                    var request = commands.CreateDeleteRequest();

                    // Rows where the record is on the left side, restricted to each definition's
                    // type id.
                    foreach (var group in leftLinks.GroupBy(l => l.LinkTable))
                    {
                        foreach (var d in group)
                        {
                            var conditions = new[]
                                {
                                    new CommandCondition { Key = "LeftId", KeyValue = $"'{id}'" },
                                    new CommandCondition { Key = "TypeId", KeyValue = d.Id.ToString() }
                                };

                            await request.ExecuteAsync(conditions, d.LinkTable, scope.Instance);
                        }
                    }

                    // Rows where the record is on the right side.
                    foreach (var group in rightLinks.GroupBy(l => l.LinkTable))
                    {
                        foreach (var d in group)
                        {
                            var conditions = new[]
                                {
                                    new CommandCondition { Key = "RightId", KeyValue = $"'{id}'" },
                                    new CommandCondition { Key = "TypeId", KeyValue = d.Id.ToString() }
                                };

                            await request.ExecuteAsync(conditions, d.LinkTable, scope.Instance);
                        }
                    }

                    // Commit comes only after every delete has succeeded; an exception leaves the
                    // scope uncommitted.
                    scope.Instance.Commit();
                }
            }
        }

        /// <summary>
        /// Lists the references a type can follow under one relation name, both direct and through
        /// back-links, from the left type's point of view.
        /// </summary>
        public IEnumerable<Reference> GetReferences(string leftType, string relation)
        {
            lock (locker)
            {
                // Relation names are compared ignoring case; the type goes to Filter in the left
                // position.
                var result = definitions.Where(item => item.Relation.Equals(relation, StringComparison.OrdinalIgnoreCase))
                                        .Filter(leftType, null)
                                        .Select(BuildReference)
                                        .ToList();
                // Back definitions match on the back-link name and take the type in the right
                // position, since the given type is the definition's right side;
                // BuildBackReference then swaps the sides.
                result.AddRange(definitions.Where(item => item.BackLink != null 
                                                          && item.BackLink.Equals(relation, StringComparison.OrdinalIgnoreCase))
                                           .Filter(null, leftType)
                                           .Select(BuildBackReference));
                return result;
            }
        }

        /// <summary>
        /// Same as the overload above for every relation: direct definitions with the type on the
        /// left, plus back definitions with it on the right, turned into back references.
        /// </summary>
        public IEnumerable<Reference> GetReferences(string leftType)
        {
            lock (locker)
            {
                var filtered = definitions.Filter(leftType, null)
                                          .Select(BuildReference)
                                          .ToList();

                filtered.AddRange(definitions.Where(item => item.BackLink != null)
                                             .Filter(null, leftType)
                                             .Select(BuildBackReference));

                return filtered;
            }
        }

        /// <summary>
        /// Mirror of GetReferences: definitions with the type in the right position as direct
        /// references, and back definitions with it in the left position as back references.
        /// </summary>
        public IEnumerable<Reference> GetBackReferences(string rightType)
        {
            lock (locker)
            {
                var filtered = definitions.Filter(null, rightType)
                                          .Select(BuildReference)
                                          .ToList();

                filtered.AddRange(definitions.Where(item => item.BackLink != null)
                                             .Filter(rightType, null)
                                             .Select(BuildBackReference));

                return filtered;
            }
        }

        /// <summary>
        /// Resolves one reference using the same precedence as link creation, direct first and back
        /// second; null when neither exists.
        /// </summary>
        public Reference GetReference(string leftType, string relation, string rightType)
        {
            var definition = GetDefinition(leftType, relation, rightType);
            if (definition != null)
                return BuildReference(definition);

            definition = GetBackDefinition(leftType, relation, rightType);
            if (definition != null)
                return BuildBackReference(definition);

            return null;
        }

        /// <summary>
        /// Loads stored definitions and upserts every builder-supplied definition by UniqueId, then
        /// keeps the merged set in memory.
        /// </summary>
        public async Task RegisterDefinitionsAsync()
        {
            // SelectMany is deferred, so each retry attempt enumerates the builders'
            // GetDefinitions again.
            var registration = linkDefBuiders.GetInstances().SelectMany(builder => builder.GetDefinitions());

            // The storage-wide access (null key) and the transaction cover every builder's
            // definitions, so a failure rolls back the whole registration. Each attempt replaces
            // the set with the stored one first, outside the transaction, so a retry does not see
            // items from a rolled-back attempt.
            await storageRetry.ExecuteAsync(async() =>
                {
                    // Assigns the shared field directly, without the lock.
                    definitions = await LoadDefinitionsAsync();

                    using (await maintenanceLock.AccessStorageAsync(null))
                    using (var scope = await commands.CreateTransactionScopeAsync())
                    {
                        foreach (var item in registration)
                        {
                            // External definitions with no right type get the right type
                            // ExternalLinks before they are compared or stored.
                            if (item.Flags.HasFlag(LinkFlags.External) && string.IsNullOrEmpty(item.RightType))
                                item.RightType = "ExternalLinks";

                            // Matching is by UniqueId, not by the comparer, so a definition whose
                            // types or relation changed is still recognised as the stored one.
                            var existing = definitions.FirstOrDefault(d => d.UniqueId == item.UniqueId);
                            if (existing != null)
                            {
                                // Reusing the stored Id makes the update hit the existing row.
                                item.Id = existing.Id;
                                await UpdateDefinitionAsync(item, scope.Instance);
                                // HashSet.Add does not replace an element the comparer calls
                                // equal, so Remove first drops the entry with the same left type,
                                // right type and relation, ignoring case. Add then stores the
                                // builder's object in its place.
                                definitions.Remove(item);
                                definitions.Add(item);
                            }
                            else
                            {
                                // New definitions are inserted so the database assigns their Id
                                // before they join the set.
                                definitions.Add(await InsertDefinitionAsync(item, scope.Instance));
                            }
                        }

                        // All inserts and updates commit together, after the last item.
                        scope.Instance.Commit();
                    }
                });
        }

        /// <summary>
        /// Returns the numeric id of the direct definition, else of the back definition, else null;
        /// both cases use the same id that link rows carry as TypeId.
        /// </summary>
        public long? GetDefinitionType(string leftType, string relation, string rightType)
        {
            var def = GetDefinition(leftType, relation, rightType);
            if (def != null)
                return def?.Id;

            def = GetBackDefinition(leftType, relation, rightType);
            return def?.Id;
        }

        /// <summary>
        /// Idempotent by left type, relation and right type: an existing direct definition's Id is
        /// returned without writing anything.
        /// </summary>
        public async Task<long> CreateDefinitionAsync(LinkDefinition definition)
        {
            // Only direct definitions are checked here; a back-link match does not count as
            // existing.
            var existingDef = GetDefinition(definition.LeftType, definition.Relation, definition.RightType);

            if (existingDef != null)
                return existingDef.Id;

            // Creating a named link table and inserting the definition commit together in one
            // retried transaction.
            await storageRetry.ExecuteAsync(async () =>
                {
                    using (var scope = await commands.CreateTransactionScopeAsync())
                    {
                        // When LinkTable is null nothing is created here. InsertDefinitionAsync
                        // then sets it to the default table, which InitAsync creates.
                        if (definition.LinkTable != null)
                            await CreateLinkTableAsync(definition.LinkTable, scope.Instance);

                        // The inserted definition comes back with its database Id set.
                        definition = await InsertDefinitionAsync(definition, scope.Instance);
                        scope.Instance.Commit();
                    }
                });

            // The set is updated only after the commit, so a failed creation leaves the cache
            // unchanged.
            lock (locker)
            {
                definitions.Add(definition);
            }

            return definition.Id;
        }

        /// <summary>
        /// Returns true if the record appears as left or right id in any link row of a record-link
        /// definition that FilterAny selects for the type; it stops at the first table that has
        /// one.
        /// </summary>
        public async Task<bool> HasLinksAsync(string type, string id)
        {
            IList<Reference> refs = null;
            lock (locker)
            {
                // References are built under the lock; the queries below run without it.
                refs = definitions.Where(item => item.IsRecordLink())
                                    .FilterAny(type)
                                    .Select(d => BuildReference(d))
                                    .ToList();
            }

            // With no candidate definitions, no query is issued.
            if (!refs.Any())
                return false;

            return await storageRetry.ExecuteAsync(async () =>
            {
                // Access is keyed by the record id.
                using (await maintenanceLock.AccessStorageAsync(id))
                {
                    // One COUNT query per link table, covering all of that table's definitions at
                    // once.
                    foreach (var group in refs.GroupBy(item => item.LinkTable))
                    {
                        // For type ids 3 and 4 and id x this builds (TypeId=3 OR TypeId=4) AND
                        // (LeftId=x OR RightId=x), with x formatted by the key converter.
                        var filter = $"({string.Join(" OR ", group.Select(item => $"TypeId={item.Id}"))}) AND ";
                        filter += $"(LeftId={keyConverter.ToFilterValue(id)} OR RightId={keyConverter.ToFilterValue(id)})";

                        var request = commands.CreateQueryRequest();
                        var query = new Query($"SELECT COUNT(*) FROM {group.Key} WHERE {filter}", group.Key);

                        // A count above zero in any table ends the loop with true; later tables
                        // are not queried.
                        var hasLinks = await request.QuerySingleAsync<int>(query) > 0;

                        if (hasLinks)
                            return true;
                    }

                    return false;
                }
            });
        }

        /// <summary>
        /// Inserts one definition row in the caller's transaction and returns the same object with
        /// its new Id.
        /// </summary>
        private async Task<LinkDefinition> InsertDefinitionAsync(LinkDefinition definition, ITransactionScope scope)
        {
            // Record links without a table are placed in the default table before the row is
            // written, so the stored row and the cached object agree.
            if (definition.LinkTable == null && definition.IsRecordLink())
                definition.LinkTable = defaultLinkTable;

            var insertRequest = commands.CreateInsertRequest();
            insertRequest.AddParameter("Description", definition.Description);
            insertRequest.AddParameter("Flags", definition.Flags);
            insertRequest.AddParameter("LeftType", definition.LeftType);
            insertRequest.AddParameter("Relation", definition.Relation);
            insertRequest.AddParameter("RightType", definition.RightType);
            insertRequest.AddParameter("UniqueId", definition.UniqueId);
            insertRequest.AddParameter("BackLink", definition.BackLink);
            insertRequest.AddParameter("RightKey", definition.RightKey);
            insertRequest.AddParameter("LeftKey", definition.LeftKey);
            insertRequest.AddParameter("LinkTable", definition.LinkTable);

            // This retry runs inside whatever retry the caller is using, against the caller's
            // transaction.
            return await storageRetry.ExecuteAsync(async() =>
                {
                    var result = await insertRequest.ExecuteAsync("LinkDefinition", scope, "Id");
                    // The insert returns the generated Id column, which is read as a long.
                    definition.Id = (long)result["Id"];

                    logger.Info($"Link definition created {definition.Id}. {definition.LeftType} > {definition.Relation} > {definition.RightType} ({definition.Flags})");
                    return definition;
                });
        }

        /// <summary>
        /// Overwrites every column of the row whose Id matches the definition, within the caller's
        /// transaction.
        /// </summary>
        private async Task UpdateDefinitionAsync(LinkDefinition definition, ITransactionScope scope)
        {
            // Uses the flag test in IsLinkRecordDefinition to decide whether the in-memory object
            // gets the default table.
            if (definition.LinkTable == null && IsLinkRecordDefinition(definition))
                definition.LinkTable = defaultLinkTable;

            var request = commands.CreateUpdateRequest();
            request.AddParameter("Description", definition.Description);
            request.AddParameter("Flags", definition.Flags);
            request.AddParameter("LeftType", definition.LeftType);
            request.AddParameter("Relation", definition.Relation);
            request.AddParameter("RightType", definition.RightType);
            request.AddParameter("UniqueId", definition.UniqueId);
            request.AddParameter("BackLink", definition.BackLink);
            request.AddParameter("RightKey", definition.RightKey);
            request.AddParameter("LeftKey", definition.LeftKey);
            // The stored LinkTable falls back to the default table even when the object keeps
            // null, so the row always names a table.
            request.AddParameter("LinkTable", definition.LinkTable ?? defaultLinkTable);

            // The Id condition depends on the Id copied from the stored definition during
            // registration.
            await storageRetry.ExecuteAsync(async () =>
            {
                var condition = new CommandCondition { Key = "Id", KeyValue = definition.Id.ToString() };

                await request.ExecuteAsync(new[] { condition }, "LinkDefinition", scope);
                logger.Info($"Link definition updated {definition.Id}. {definition.LeftType} > {definition.Relation} > {definition.RightType} ({definition.Flags})");
            });
        }

        /// <summary>
        /// Turns a back-link request into one direct insert per right id. For example, left id A
        /// with right ids B and C stores B linked to A and C linked to A, each in its own
        /// transaction, and returns the right ids that gained a row.
        /// </summary>
        private async Task<IEnumerable<string>> CreateBackLinksAsync(LinkRequest backLinkRequest, LinkDefinition backLinkDef)
        {
            var updated = new List<string>();

            foreach (var rightId in backLinkRequest.RightIds)
            {
                // Each reversed request has exactly one right id, so a single-valued definition
                // replaces that record's current value instead of failing the count check.
                var directRequest = new LinkRequest
                {
                    LeftId = rightId,
                    LeftType = backLinkDef.LeftType,
                    RightType = backLinkDef.RightType,
                    Relation = backLinkDef.Relation,
                    RightIds = new[] {backLinkRequest.LeftId}
                };

                if ((await InsertLinksAsync(directRequest, backLinkDef)).Any())
                    updated.Add(rightId);
            }

            return updated;
        }

        /// <summary>
        /// Dispatches a resolved direct request: definitions without a link table store nothing and
        /// report every right id as linked.
        /// </summary>
        private async Task<IEnumerable<string>> InsertLinksAsync(LinkRequest linkRequest, LinkDefinition linkDef)
        {
            if (!linkDef.IsRecordLink())
                return linkRequest.RightIds;

            // Checked before any storage access and regardless of NoConsistencyCheck: a
            // single-valued definition accepts at most one right id.
            if (!linkDef.Flags.HasFlag(LinkFlags.Multivalue) && linkRequest.RightIds.Count() > 1)
            {
                logger.Error($"Several links for a single value property. {linkDef}");
                throw new NotSupportedException();
            }

            // The whole insert is retried as one unit.
            return await storageRetry.ExecuteAsync(() => 
                            InsertLinksRetriableAsync(linkRequest, linkDef));
        }

        /// <summary>
        /// Writes the rows for one left id in a transaction keyed by the link table, returning the
        /// right ids that produced a new row.
        /// </summary>
        private async Task<IEnumerable<string>> InsertLinksRetriableAsync(LinkRequest linkRequest, LinkDefinition linkDef)
        {
            var updated = new List<string>();
            var maintenanceId = linkDef.LinkTable;

            using (await maintenanceLock.AccessStorageAsync(maintenanceId))
            {
                using (var scope = await commands.CreateTransactionScopeAsync())
                {
                    var transaction = scope.Instance;
                    var rightIds = linkRequest.RightIds;
                    // Left and right ids must parse as Guids; a parse failure throws before
                    // anything is written.
                    var leftId = Guid.Parse(linkRequest.LeftId);
                    // Unless consistency checks are turned off, a single-valued definition deletes
                    // the left id's current link of this type, so the new row replaces it.
                    if (!linkRequest.NoConsistencyCheck && !linkDef.Flags.HasFlag(LinkFlags.Multivalue))
                    {
                        if (rightIds.Count() > 1)
                        {
                            logger.Warn($"Attempting to link several items to a single-valued property. Left Id: {leftId} Right Ids: {string.Join(", ", rightIds)}");
                            throw new NotSupportedException();
                        }

                        await CleanLinkAsync(leftId, linkDef.LinkTable, linkDef.Id, transaction);
                    }

                    foreach (var rightId in rightIds)
                    {
                        // A right id that already exists returns false from InsertLinkAsync and is
                        // left out of the result.
                        if (await InsertLinkAsync(linkDef.LinkTable, leftId, Guid.Parse(rightId), linkDef.Id, transaction))
                            updated.Add(rightId);
                    }

                    // Commit follows all inserts, so the delete and the inserts apply together or
                    // not at all.
                    transaction.Commit();
                }    
            }

            return updated;
        }

        /// <summary>
        /// Writes one link table's rows from CreateBulkLinksAsync as a single bulk copy under the
        /// table's maintenance access.
        /// </summary>
        private async Task InsertBulkLinksRetriableAsync(IEnumerable<LinkIds> ids, string linkTable, bool cleanCurrentValues)
        {
            // Keyed by table name, the same key that single-link inserts use.
            using (await maintenanceLock.AccessStorageAsync(linkTable))
            {
                using (var scope = await commands.CreateTransactionScopeAsync())
                {
                    var transaction = scope.Instance;

                    if (cleanCurrentValues)
                    {
                        // Cleaning runs once for each distinct left id and type pair, so repeated
                        // pairs in the input cause a single delete.
                        foreach (var leftIdGroup in ids.GroupBy(c => c.LeftId))
                        {
                            foreach (var linkGroup in leftIdGroup.GroupBy(c => c.TypeId))
                            {
                                await CleanLinkAsync(leftIdGroup.Key, linkTable, linkGroup.Key, transaction);
                            }
                        }
                    }

                    // Each input row becomes one copy row with leftId, rightId and typeId values.
                    var request = commands.CreateCopyRequest();

                    foreach (var id in ids)
                    {
                        request.AddRow();
                        request.SetValue("leftId", id.LeftId);
                        request.SetValue("rightId", id.RightId);
                        request.SetValue("typeId", id.TypeId);
                    }

                    // The copy and any deletes commit together.
                    await request.ExecuteAsync(linkTable, transaction);
                    transaction.Commit();
                }    
            }
        }

        /// <summary>
        /// Deletes every row of one link type for a left id, in the caller's transaction.
        /// </summary>
        private async Task CleanLinkAsync(Guid leftId, string linkTable, long typeId, ITransactionScope scope)
        {
            var request = commands.CreateDeleteRequest();

            // The left id is written as a quoted Guid literal and the type id as a bare number.
            var conditions = new[]
            {
                new CommandCondition { Key = $"LeftId", KeyValue = $"'{leftId}'" },
                new CommandCondition { Key = $"TypeId", KeyValue = typeId.ToString() }
            };

            await request.ExecuteAsync(conditions, linkTable, scope);
        }

        /// <summary>
        /// Inserts one link row and returns whether it was written. It returns false when the row
        /// affects nothing, which the unique index with IGNORE_DUP_KEY produces for a duplicate, or
        /// when the error translates to a ConflictException.
        /// </summary>
        private async Task<bool> InsertLinkAsync(string table, Guid leftId, Guid rightId, long typeId, ITransactionScope scope)
        {
            var insertRequest = commands.CreateInsertRequest();
            insertRequest.AddParameter("LeftId", leftId);
            insertRequest.AddParameter("RightId", rightId);
            insertRequest.AddParameter("TypeId", typeId);
            try
            {
                return await insertRequest.ExecuteNoQueryAsync(table, scope) > 0;
            }
            catch (Exception e)
            {
                // Every other error is rethrown unchanged, so the caller's retry or transaction
                // handling sees the original exception.
                if (errorTranslator.Translate(e) is ConflictException)
                    return false;

                throw;
            }
        }

        /// <summary>
        /// Deletes links of one direct definition under the table's maintenance access and returns
        /// the right ids whose rows were removed.
        /// </summary>
        private async Task<IEnumerable<string>> DeleteDirectLinkRetriableAsync(LinkRequest request, LinkDefinition definition)
        {
            var result = new List<string>();
            using (await maintenanceLock.AccessStorageAsync(definition.LinkTable))
            {
                using (var scope = await commands.CreateTransactionScopeAsync())
                {
                    // With no right ids, every link of this type from the left id is removed and
                    // the returned list stays empty.
                    if (request.RightIds == null || !request.RightIds.Any())
                    {
                        var req = commands.CreateDeleteRequest();

                        // Here the left id goes through the key converter, not the quoted Guid
                        // form used in the per-right-id branch.
                        var conditions = new[]
                        {
                            new CommandCondition { Key = $"LeftId", KeyValue = keyConverter.ToFilterValue(request.LeftId) },
                            new CommandCondition { Key = $"TypeId", KeyValue = definition.Id.ToString() }
                        };

                        await req.ExecuteAsync(conditions, definition.LinkTable, scope.Instance);
                    }
                    else
                    {
                        // Each right id gets its own delete request; the left id must parse as a
                        // Guid.
                        foreach (var rightId in request.RightIds)
                        {
                            var rightIdValue = keyConverter.ToFilterValue(rightId);
                            var req = commands.CreateDeleteRequest();

                            var conditions = new[]
                            {
                                new CommandCondition { Key = $"LeftId", KeyValue = $"'{Guid.Parse(request.LeftId)}'" },
                                new CommandCondition { Key = $"RightId", KeyValue = rightIdValue },
                                new CommandCondition { Key = $"TypeId", KeyValue = definition.Id.ToString() }
                            };
                            // Only right ids whose delete reported affected rows are returned.
                            if (await req.ExecuteAsync(conditions, definition.LinkTable, scope.Instance) > 0)
                                result.Add(rightId);
                        }
                    }

                    scope.Instance.Commit();
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the link rows of the given references whose LeftId is one of leftIds. All
        /// references must share one link table, otherwise NotSupportedException is thrown.
        /// </summary>
        public async Task<ReferenceValue[]> QueryLinksAsync(IEnumerable<Reference> references, IEnumerable<string> leftIds)
        {
            // Null or empty references yield an empty array without touching storage.
            if (references == null || !references.Any())
                return await Task.FromResult(Array.Empty<ReferenceValue>());

            var tables = references.Select(item => item.LinkTable).Distinct();
            if (tables.Count() > 1)
                throw new NotSupportedException();
            var targetTable = tables.First();

            // For type ids 3 and 4 and left ids a and b the filter reads (TypeId=3 OR TypeId=4)
            // AND (LeftId=a OR LeftId=b), with ids formatted by the key converter.
            var idFilter = "(" + string.Join(" OR ", references.Select(item => $"TypeId={item.Id}")) + ") AND ";
            idFilter += "(" + string.Join(" OR ", leftIds.Select(item => $"LeftId={keyConverter.ToFilterValue(item)}")) + ")";

            // The read runs under the table's maintenance access, so it waits behind writers
            // holding the same key.
            return await storageRetry.ExecuteAsync(async () =>
            {
                using (await maintenanceLock.AccessStorageAsync(targetTable))
                {
                    var request = commands.CreateQueryRequest();
                    var colDesc = "Id, LeftId, RightId, TypeId";

                    var query = new Query($"SELECT {colDesc} FROM {targetTable} WHERE {idFilter}", targetTable);

                    // Guids are returned in the N format, 32 hex digits without hyphens.
                    return (await request.QueryAsync<LinkValue>(query))
                        .Select(item => new ReferenceValue { Id = item.Id, LeftId = item.LeftId.ToString("N"), RightId = item.RightId.ToString("N"), TypeId = item.TypeId }).ToArray();
                }
            });
        }

        /// <summary>
        /// Same as QueryLinksAsync but matches on RightId, which lets back references read the
        /// reversed side of stored links.
        /// </summary>
        public async Task<ReferenceValue[]> QueryRightLinksAsync(IEnumerable<Reference> references, IEnumerable<string> rightIds)
        {
            if (references == null || !references.Any())
                return await Task.FromResult(Array.Empty<ReferenceValue>());

            var tables = references.Select(item => item.LinkTable).Distinct();
            if (tables.Count() > 1)
                throw new NotSupportedException();
            var targetTable = tables.First();

            // Only the id column differs from QueryLinksAsync: the second group compares RightId.
            var idFilter = "(" + string.Join(" OR ", references.Select(item => $"TypeId={item.Id}")) + ") AND ";
            idFilter += "(" + string.Join(" OR ", rightIds.Select(item => $"RightId={keyConverter.ToFilterValue(item)}")) + ")";

            return await storageRetry.ExecuteAsync(async () =>
            {
                using (await maintenanceLock.AccessStorageAsync(targetTable))
                {
                    var request = commands.CreateQueryRequest();
                    var colDesc = "Id, LeftId, RightId, TypeId";
                    var query = new Query($"SELECT {colDesc} FROM {targetTable} WHERE {idFilter}", targetTable);

                    return (await request.QueryAsync<LinkValue>(query))
                        .Select(item => new ReferenceValue { Id = item.Id, LeftId = item.LeftId.ToString("N"), RightId = item.RightId.ToString("N"), TypeId = item.TypeId }).ToArray();
                }
            });
        }

        /// <summary>
        /// Mirror of CreateBackLinksAsync for deletes: each right id becomes a direct delete with
        /// the original left id as its only right id, retried on its own.
        /// </summary>
        private async Task<IEnumerable<string>> DeleteBackLinkAsync(LinkRequest backLinkRequest, LinkDefinition backLinkDef)
        {
            var result = new List<string>();

            foreach (var rightId in backLinkRequest.RightIds)
            {
                var directRequest = new LinkRequest
                {
                    LeftId = rightId,
                    LeftType = backLinkDef.LeftType,
                    RightType = backLinkDef.RightType,
                    Relation = backLinkDef.Relation,
                    RightIds = new[] {backLinkRequest.LeftId}
                };

                // A right id counts as deleted when its reversed delete removed a row.
                if ((await storageRetry.ExecuteAsync(() => 
                            DeleteDirectLinkRetriableAsync(directRequest, backLinkDef))).Any())
                    result.Add(rightId);
            }

            return result;
        }

        /// <summary>
        /// Looks up a direct definition by relation, ignoring case, then by both types through
        /// Filter; the first match is returned, or null.
        /// </summary>
        private LinkDefinition GetDefinition(string leftType, string relation, string rightType)
        {
            lock (locker)
            {
                return definitions.Where(item => item.Relation.Equals(relation, StringComparison.OrdinalIgnoreCase))
                                       .Filter(leftType, rightType)
                                       .FirstOrDefault();
            }
        }

        /// <summary>
        /// Looks up by the numeric definition Id, which is the TypeId stored in link rows.
        /// </summary>
        private LinkDefinition GetDefinitionByType(long linkTypeId)
        {
            lock (locker)
            {
                return definitions.FirstOrDefault(item => item.Id == linkTypeId);
            }
        }

        /// <summary>
        /// Looks up a definition by its back-link name; the request's types go to Filter swapped,
        /// because the back side sees the definition from its right type.
        /// </summary>
        private LinkDefinition GetBackDefinition(string leftType, string relation, string rightType)
        {
            lock (locker)
            {
                // Definitions with no back-link never match.
                return definitions.Where(item => item.BackLink != null && item.BackLink.Equals(relation, StringComparison.OrdinalIgnoreCase))
                                  .Filter(rightType, leftType)
                                  .FirstOrDefault();
            }
        }

        /// <summary>
        /// Exposes a definition as seen from its left type; the aliases are bracketed column
        /// references, for example [Links].[LeftId] for the default table.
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
                LeftIdAlias = $"[{def.LinkTable}].[{nameof(LinkValue.LeftId)}]",
                RightIdAlias = $"[{def.LinkTable}].[{nameof(LinkValue.RightId)}]",
                TypeIdAlias = $"[{def.LinkTable}].[{nameof(LinkValue.TypeId)}]",
                Flags = def.Flags,
                IsBackLink = false
            };
        }

        /// <summary>
        /// Exposes a definition as seen from its right type: types, keys and id columns are swapped
        /// and the relation becomes the back-link name, while Id stays the same so TypeId filters
        /// still match the stored rows.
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
                LeftIdAlias = $"[{def.LinkTable}].[{nameof(LinkValue.RightId)}]",
                RightIdAlias = $"[{def.LinkTable}].[{nameof(LinkValue.LeftId)}]",
                TypeIdAlias = $"[{def.LinkTable}].[{nameof(LinkValue.TypeId)}]",
                Flags = def.Flags,
                IsBackLink = true
            };
        }

        /// <summary>
        /// Reads all definition rows synchronously and wraps the set in a completed task.
        /// </summary>
        private Task<HashSet<LinkDefinition>> LoadDefinitionsAsync()
        {
            var request = commands.CreateQueryRequest();
            var query = new Query($"SELECT * FROM LinkDefinition", "LinkDefinition");
            // Rows equal under DefinitionComparer collapse to the first one read.
            return Task.FromResult(new HashSet<LinkDefinition>(request.Query<LinkDefinition>(query), new DefinitionComparer()));
        }

        /// <summary>
        /// Upgrades run before the tables are created, and only when the definition table already
        /// exists. A fresh database gets the current schema directly.
        /// </summary>
        public async Task InitAsync(int currentVersion, int newVersion, ITransactionScope scope)
        {
            // The upgrade runs first, so it changes only tables that already exist.
            if (newVersion > currentVersion && commands.IsTablePresent("LinkDefinition"))
                await UpgradeAsync(currentVersion, newVersion, scope);

            // Creates the definition table with a filtered unique index, so two definitions with
            // the same left type, right type and relation are rejected whenever all three are
            // non-null.
            if (!commands.IsTablePresent("LinkDefinition"))
            {
                var linkDefCommands = new[]
                {
                $"CREATE TABLE [LinkDefinition] (\r\n                    [id] bigint NOT NULL IDENTITY,\r\n                    [uniqueId] uniqueidentifier NOT NULL,\r\n                    [leftType] nvarchar(450) NULL,\r\n                    [rightType] nvarchar(450) NULL,\r\n                    [relation] nvarchar(450) NULL,\r\n                    [backLink] nvarchar(max) NULL,\r\n                    LeftKey nvarchar(max) NULL,\r\n                    [rightKey] nvarchar(max) NULL,\r\n                    [flags] bigint NOT NULL,\r\n                    [description] nvarchar(max) NULL,\r\n                    [linkTable] nvarchar (max) NULL,\r\n                    CONSTRAINT [PK_LinkDefinition] PRIMARY KEY CLUSTERED ([Id]))",
                $"CREATE UNIQUE INDEX [IX_LinkDefinition_UniqueId] ON [LinkDefinition] ([uniqueId])",
                $"CREATE UNIQUE INDEX [IX_LinkDefinition_LeftType_RightType_Relation] ON [LinkDefinition] ([leftType], [rightType], [relation]) WHERE [leftType] IS NOT NULL AND [rightType] IS NOT NULL AND [relation] IS NOT NULL"
            };

                await commands.ExecuteCommandsAsync(linkDefCommands, scope, 0, true);
            }

            // The default link table is ensured on every initialisation, including upgrades.
            await CreateLinkTableAsync(defaultLinkTable, scope);
        }

        /// <summary>
        /// Creates a link table with the given name if it is absent, in the caller's transaction.
        /// </summary>
        private async Task CreateLinkTableAsync(string name, ITransactionScope scope)
        {
            if (!commands.IsTablePresent(name))
            {
                // The unique index over left id, type id and right id uses IGNORE_DUP_KEY, so
                // inserting an existing link skips the row instead of raising an error.
                var linkCommands = new[]
                {
                    $"CREATE TABLE [{name}] (\r\n                    [id] bigint NOT NULL IDENTITY,\r\n                    [leftId] uniqueidentifier NOT NULL,\r\n                    [rightId] uniqueidentifier NOT NULL,\r\n                    [typeId] bigint NOT NULL,\r\n                    CONSTRAINT [PK_{name}] PRIMARY KEY CLUSTERED ([id]))",
                    $"CREATE INDEX [IX_{name}_RightId] ON [{name}] ([rightId])",
                    $"CREATE INDEX [IX_{name}_TypeId] ON [{name}] ([typeId])",
                    $"CREATE UNIQUE INDEX [IX_{name}_LeftId_TypeId_RightId] ON [{name}] ([leftId], [typeId], [rightId]) WITH (IGNORE_DUP_KEY = ON)"
                };

                // Table and index creation run as one batch in the caller's scope.
                await commands.ExecuteCommandsAsync(linkCommands, scope, 0, true);
            }
        }

        /// <summary>
        /// Applies each schema step whose version is above currentVersion; for example
        /// currentVersion 150 runs all three steps in order.
        /// </summary>
        private async Task UpgradeAsync(int currentVersion, int newVersion, ITransactionScope scope)
        {
            // This local list shadows the field, so the field is reached through this.commands at
            // the end.
            var commands = new List<string>();

            if (currentVersion < 154)
            {
                // 154 enabled LeftKey usage
                commands.Add($"ALTER TABLE [LinkDefinition] ADD [LeftKey] nvarchar(max) NULL");
            }

            // Changes the unique index of every distinct non-empty link table named by a stored
            // definition.
            if (currentVersion < 180)
            {
                // 180 ignored duplicate entries
                foreach (var linkTable in (await LoadDefinitionsAsync()).Select(c => c.LinkTable).Where(c => !string.IsNullOrEmpty(c)).Distinct().ToArray())
                {
                    commands.Add($"ALTER INDEX IX_{linkTable}_LeftId_TypeId_RightId ON [{linkTable}] SET (IGNORE_DUP_KEY = ON)");
                }
            }

            // Drops the description column from every link table named by a stored definition.
            if (currentVersion < 205)
            {
                foreach (var linkTable in (await LoadDefinitionsAsync()).Select(c => c.LinkTable).Where(c => !string.IsNullOrEmpty(c)).Distinct().ToArray())
                {
                    commands.Add($"ALTER TABLE {linkTable} DROP COLUMN [description]");
                }
            }

            // All collected statements run in one batch in the caller's scope.
            await this.commands.ExecuteCommandsAsync(commands, scope, 0, true);
        }

        /// <summary>
        /// True when none of the NoTable, ExportedEntity or ImportedEntity flags is set; used by
        /// UpdateDefinitionAsync to decide whether the default table applies.
        /// </summary>
        private static bool IsLinkRecordDefinition(LinkDefinition linkDef)
        {
            return !linkDef.Flags.HasFlag(LinkFlags.NoTable) && !linkDef.Flags.HasFlag(LinkFlags.ExportedEntity) && !linkDef.Flags.HasFlag(LinkFlags.ImportedEntity);
        }

        /// <summary>
        /// Defines definition identity as left type, right type and relation ignoring case;
        /// UniqueId and Id play no part, which is what lets Remove in registration find the stored
        /// entry.
        /// </summary>
        private class DefinitionComparer : IEqualityComparer<LinkDefinition>
        {
            /// <summary>
            /// All three names must be non-null for these calls to succeed.
            /// </summary>
            public bool Equals(LinkDefinition x, LinkDefinition y)
            {
                return x.LeftType.Equals(y.LeftType, StringComparison.OrdinalIgnoreCase)
                       && x.RightType.Equals(y.RightType, StringComparison.OrdinalIgnoreCase)
                       && x.Relation.Equals(y.Relation, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Sums hashes of lower-cased names, so definitions that differ only in letter case
            /// land in the same bucket, matching Equals.
            /// </summary>
            public int GetHashCode(LinkDefinition obj)
            {
                return obj.LeftType.ToLower().GetHashCode()
                        + obj.RightType.ToLower().GetHashCode()
                        + obj.Relation.ToLower().GetHashCode();
            }
        }
    }
}
