/*
 * Manages links between record types: it resolves a link definition from a left type, relation and
 * right type, either directly or through a definition's back link, and uses it to create, delete
 * and describe links. Link definitions sit in a shared set guarded by locker, and every read of
 * that set takes the lock and copies its matches into an array or list before any await. Bulk
 * creation groups incoming ids by definition, then by link table, and writes each table through
 * storageRetry. Cascading operations for a record type build TypeId and LeftId or RightId IN
 * conditions and pass them to a caller-supplied operation or to a delete request.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Extensions;
using Cyverex.ServiceManager.Storage.SQL;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage
{
    public partial class LinkService : ILinkService, IStorageInitializer
    {
        private string defaultLinkTable = "Links";

        private readonly ILog logger;

        private readonly IStorageErrorRetry storageRetry;

        private readonly IKeyConverter keyConverter;

        private readonly IDatabaseCommands commands;

        private readonly IFactory<ILinkDefintionBuilder> linkDefBuiders;

        private readonly IDatabaseModelerFactory modelerFactory;

        private readonly IStorageErrorTranslator errorTranslator;

        private readonly IStorageAccessor maintenanceLock;

        /// <summary>
        /// Guards definitions: every shown read of the set happens inside lock(locker).
        /// </summary>
        private readonly object locker = new();

        /// <summary>
        /// Link definitions looked up by type, relation and back link; callers copy their matches
        /// out with ToArray or ToList so no enumeration outlives the lock.
        /// </summary>
        private HashSet<LinkDefinition> definitions;

        public LinkService(IDatabaseCommands commands,
            IKeyConverter keyConverter,
            IFactory<ILinkDefintionBuilder> linkDefBuiders,
            IDatabaseModelerFactory modelerFactory,
            IStorageErrorTranslator errorTranslator,
            IStorageAccessor maintenanceLock,
            IStorageErrorRetry storageRetry,
            ILog logger)
        {
            this.logger = logger;
            this.storageRetry = storageRetry;
            this.keyConverter = keyConverter;
            this.commands = commands;
            this.linkDefBuiders = linkDefBuiders;
            this.errorTranslator = errorTranslator;
            this.maintenanceLock = maintenanceLock;
            this.modelerFactory = modelerFactory;
        }

        public async Task<IEnumerable<string>> CreateLinksAsync(LinkRequest linkRequest)
        {
            // An empty RightIds returns an empty result before any definition lookup, so an
            // unknown relation with nothing to link does not throw MissingRelationException.
            if (!linkRequest.RightIds.Any())
            {
                logger.Info($"No right links are specified. {linkRequest.LeftType}:{linkRequest.Relation}");
                return Array.Empty<string>();
            }

            // A direct definition takes precedence; the back definition is tried only when no
            // direct one matches, and if neither matches the request fails.
            var definition = GetDefinition(linkRequest.LeftType, linkRequest.Relation, linkRequest.RightType);

            if (definition != null)
            {
                return await InsertLinksAsync(linkRequest, definition);
            }

            var backDefinition = GetBackDefinition(linkRequest.LeftType, linkRequest.Relation, linkRequest.RightType);

            if (backDefinition != null)
            {
                return await CreateBackLinksAsync(linkRequest, backDefinition);
            }

            throw new MissingRelationException();
        }

        public async Task CreateBulkLinksAsync(BulkLinkRequest bulkLinkRequest)
        {
            // A null or empty Ids list returns quietly without writing anything.
            if (bulkLinkRequest.Ids is null || !bulkLinkRequest.Ids.Any())
            {
                logger.Info("No bulk links are specified.");
                return;
            }

            Dictionary<string, List<LinkIds>> tableGroupped = new();

            bool cleanCurrentLinkValues = false;

            // Each group holds the requested links for one definition id, resolved below by
            // GetDefinitionByType.
            foreach (var item in bulkLinkRequest.Ids.GroupBy(a => a.TypeId))
            {
                var definition = GetDefinitionByType(item.Key);
                // Definitions that are not record links are skipped without error, so their ids
                // are dropped.
                if (definition.IsRecordLink())
                {
                    if (!bulkLinkRequest.NoConsistencyCheck && !definition.Flags.HasFlag(LinkFlags.Collection))
                    {
                        // Single-value check: for a non-collection definition, two items with the
                        // same LeftId, for example L1 to R1 and L1 to R2, log an error and throw
                        // NotSupportedException before any table is written.
                        if (item.GroupBy(a => a.LeftId).Where(a => a.Count() > 1).Any())
                        {
                            logger.Error($"Several links for a single value property. {definition}");
                            throw new NotSupportedException();
                        }

                        // One flag for the whole request: once any group passes the single-value
                        // check, it is passed as true for every table below, including tables that
                        // only hold collection links.
                        cleanCurrentLinkValues = true;
                    }

                    // Definitions can share a link table; for example TypeIds A and B both stored
                    // in the same table end up in one list and one insert call.
                    if(!tableGroupped.TryGetValue(definition.LinkTable, out var range))
                    {
                        range = new(item);
                        tableGroupped.TryAdd(definition.LinkTable, range);
                    }
                    else
                    {
                        range.AddRange(item);
                    }
                }
            }

            foreach (var tableGroup in tableGroupped)
            {
                // Each table is written in its own retried call, so tables are handled one after
                // another rather than in a single call.
                await storageRetry.ExecuteAsync(() => InsertBulkLinksRetriableAsync(tableGroup.Value, tableGroup.Key, cleanCurrentLinkValues));
            }
        }

        public async Task<IEnumerable<string>> DeleteLinkAsync(LinkRequest request)
        {
            var definition = GetDefinition(request.LeftType, request.Relation, request.RightType);

            if (definition != null)
            {
                // Direct deletions are wrapped in storageRetry here, while the back-link path
                // hands off to DeleteBackLinkAsync with no retry at this level.
                return await storageRetry.ExecuteAsync(() => DeleteDirectLinkRetriableAsync(request, definition));
            }

            var backDefinition = GetBackDefinition(request.LeftType, request.Relation, request.RightType);

            if (backDefinition != null)
            {
                return await DeleteBackLinkAsync(request, backDefinition);
            }

            throw new MissingRelationException();
        }

        /// <summary>
        /// Performs links operations
        /// </summary>
        public async Task<long> PerformLinksOperationAsync(string type, IEnumerable<Guid> ids, ITransactionScope scope,
            Func<IEnumerable<CommandCondition>, string, ITransactionScope, Task<long>> operation)
        {
            // Left and right definitions are copied out under the lock because C# does not allow
            // await inside a lock block, and the operation calls below are awaited.
            LinkDefinition[] leftLinks = null;
            LinkDefinition[] rightLinks;

            lock (locker)
            {
                leftLinks = definitions.Where(item => item.LeftType == type && item.IsRecordLink()).ToArray();
                rightLinks = definitions.Where(item => item.RightType == type && item.IsRecordLink()).ToArray();
            }

            long result = 0;

            // When no record-link definition touches the type, the operation is never invoked and
            // 0 is returned.
            if (leftLinks.Any() || rightLinks.Any())
            {
                // The operation runs once per definition, not once per table; grouping only makes
                // calls for the same table run next to each other.
                foreach (var tableGroups in leftLinks.GroupBy(l => l.LinkTable))
                {
                    foreach (var linkDef in tableGroups)
                    {
                        var conditions = new SimpleCommandCondition[]
                        {
                            new SimpleCommandCondition()
                            {
                                // Each call is filtered by the definition id as TypeId together
                                // with LeftId IN the quoted id list; for ids g1 and g2 the value
                                // is "('g1', 'g2')".
                                Key = LinkValueProps.TypeId,
                                KeyValue = linkDef.Id.ToString()
                            },

                            new SimpleCommandCondition()
                            {
                                Key = LinkValueProps.LeftId,

                                KeyValue = $"({string.Join(", ", ids.Select(id => $"'{id}'"))})",

                                Expression = ConditionExpression.In,
                            },
                        };

                        // Whatever counts the operation returns are summed into the result.
                        result += await operation.Invoke(conditions, linkDef.LinkTable, scope);
                    }
                }

                // Same pass for definitions where the type is on the right side; a definition
                // whose left and right types are both this type is invoked twice, once per side.
                foreach (var tableGroups in rightLinks.GroupBy(l => l.LinkTable))
                {
                    foreach (var linkDef in tableGroups)
                    {
                        var conditions = new SimpleCommandCondition[]
                        {
                            new SimpleCommandCondition()
                            {
                                Key = LinkValueProps.TypeId,
                                KeyValue = linkDef.Id.ToString()
                            },

                            new SimpleCommandCondition()
                            {
                                Key = LinkValueProps.RightId,

                                KeyValue = $"({string.Join(", ", ids.Select(id => $"'{id}'" ))})",

                                Expression = ConditionExpression.In,
                            },
                        };

                        result += await operation.Invoke(conditions, linkDef.LinkTable, scope);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes all links
        /// </summary>
        public async Task<long> DeleteAllLinksAsync(string type, IEnumerable<Guid> ids, ITransactionScope scope)
        {
            long result = 0;

            // An empty id list returns 0 before taking the lock or building any request.
            if (!ids.Any())
            {
                return result;
            }

            LinkDefinition[] leftLinks = null;
            LinkDefinition[] rightLinks;

            lock (locker)
            {
                leftLinks = definitions.Where(item => item.LeftType == type && item.IsRecordLink()).ToArray();
                rightLinks = definitions.Where(item => item.RightType == type && item.IsRecordLink()).ToArray();
            }

            if (!leftLinks.Any() && !rightLinks.Any())
            {
                return result;
            }

            // One delete request is reused for every table on both sides.
            IDeleteRequest request = commands.CreateDeleteRequest();
            string conditions;
            // Built once and shared by both sides, for example "('a', 'b')" for ids a and b.
            string joinedIds = $"({string.Join(", ", ids.Select(id => $"'{id}'"))})";

            // Unlike PerformLinksOperationAsync, this issues one delete per table: the TypeId
            // checks for all definitions in that table are OR-joined into a raw condition and
            // ANDed with the LeftId IN list, roughly (TypeId = 1 OR TypeId = 2) AND LeftId IN
            // ('a', 'b').
            foreach (var tableGroups in leftLinks.GroupBy(l => l.LinkTable))
            {
                conditions = CommandConditionExtensions.And(
                    new RawCommandCondition()
                    {
                        Query = CommandConditionExtensions.OrJoin(tableGroups.Select(linkDef => new SimpleCommandCondition()
                        {
                            Key = LinkValueProps.TypeId,
                            KeyValue = linkDef.Id.ToString()
                        }))
                    },
                    new SimpleCommandCondition()
                    {
                        Key = LinkValueProps.LeftId,

                        KeyValue = joinedIds,

                        Expression = ConditionExpression.In
                    });

                result += await request.ExecuteAsync(conditions, tableGroups.Key, scope);
            }

            // Mirror of the left pass for links where the deleted records are on the right side,
            // matched by RightId.
            foreach (var tableGroups in rightLinks.GroupBy(l => l.LinkTable))
            {
                conditions = CommandConditionExtensions.And(
                    new RawCommandCondition()
                    {
                        Query = CommandConditionExtensions.OrJoin(tableGroups.Select(linkDef => new SimpleCommandCondition()
                        {
                            Key = LinkValueProps.TypeId,
                            KeyValue = linkDef.Id.ToString()
                        }))
                    },
                    new SimpleCommandCondition()
                    {
                        Key = LinkValueProps.RightId,

                        KeyValue = joinedIds,

                        Expression = ConditionExpression.In
                    });

                result += await request.ExecuteAsync(conditions, tableGroups.Key, scope);
            }

            return result;
        }

        /// <summary>
        /// Joins two sources: direct definitions whose Relation matches case-insensitively and
        /// whose left type is leftType, and definitions whose BackLink name matches and whose
        /// RightType is leftType, which become back references.
        /// </summary>
        public IEnumerable<Reference> GetReferences(string leftType, string relation)
        {
            lock (locker)
            {
                // The list is filled while the lock is held, so callers get a copy they can
                // enumerate without locking.
                var backLinks = definitions
                    .Where(item => item.Relation.Equals(relation, StringComparison.OrdinalIgnoreCase))
                    .Filter(leftType: leftType)
                    .Select(BuildReference)
                    .ToList();

                backLinks.AddRange(definitions
                    .Where(item => item.BackLink != null && item.BackLink.Equals(relation, StringComparison.OrdinalIgnoreCase))
                    .Filter(rightType: leftType)
                    .Select(BuildBackReference)
                    .ToList());

                return backLinks;
            }
        }

        /// <summary>
        /// Same as the relation overload without the name filter: every direct relation leaving
        /// leftType plus every back link that arrives at it.
        /// </summary>
        public IEnumerable<Reference> GetReferences(string leftType)
        {
            lock (locker)
            {
                var backLinks = definitions
                    .Filter(leftType: leftType)
                    .Select(BuildReference)
                    .ToList();

                backLinks.AddRange(definitions
                    .Where(item => item.BackLink != null)
                    .Filter(rightType: leftType)
                    .Select(BuildBackReference)
                    .ToList());

                return backLinks;
            }
        }

        public IEnumerable<Reference> GetBackReferences(string rightType)
        {
            lock (locker)
            {
                // Direct definitions that point at rightType become ordinary references.
                var backLinks = definitions
                    .Filter(rightType: rightType)
                    .Select(BuildReference)
                    .ToList();

                // Definitions with a back link whose left type is rightType are added as back
                // references, so the result also covers links declared from the other side.
                backLinks.AddRange(definitions
                    .Where(item => item.BackLink != null)
                    .Filter(leftType: rightType)
                    .Select(BuildBackReference)
                    .ToList());

                return backLinks;
            }
        }

        /// <summary>
        /// Uses the same precedence as CreateLinksAsync, direct definition first and then back
        /// definition, but returns null instead of throwing when neither matches.
        /// </summary>
        public Reference GetReference(string leftType, string relation, string rightType)
        {
            var definition = GetDefinition(leftType, relation, rightType);

            if (definition != null)
            {
                return BuildReference(definition);
            }

            definition = GetBackDefinition(leftType, relation, rightType);

            if (definition != null)
            {
                return BuildBackReference(definition);
            }

            return null;
        }
    }
}
