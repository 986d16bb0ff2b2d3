/*
 * Creates and deletes links between entities in SQL link tables, resolving each request against
 * the loaded link definitions. A request that matches a direct definition is stored or deleted as
 * given. A request that matches only a back definition is rewritten with its sides swapped, so the
 * row is kept in the direct direction. Bulk deletion by type removes rows where the ids sit on the
 * left of definitions of that type or on the right of definitions whose back type matches.
 * InitializeAsync loads the definitions and returns their link tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using Cyverex.ServiceManager.Storage.SQL;
using Ensure.That;

namespace Cyverex.ServiceManager.Storage;

public partial class LinkService : ILinkService, IStorageInitializer
{
    public async Task<IEnumerable<string>> CreateLinksAsync(LinkRequest linkRequest)
    {
        // When there are no right ids, the method returns an empty result before any definition
        // lookup, so an unknown relation raises no MissingRelationException in this case.
        if (!linkRequest.RightIds.Any())
        {
            logger.Info($"No right links are specified. {linkRequest.LeftType}:{linkRequest.Relation}");
            return Array.Empty<string>();
        }

        // The direct definition is tried first, and the back definition is consulted only when
        // there is no direct match. If neither matches, the method throws.
        var definition = GetDefinition(linkRequest.LeftType, linkRequest.Relation, linkRequest.RightType);
        if (definition is not null) return await InsertLinksAsync(linkRequest, definition);

        var backLinkDef = GetBackDefinition(linkRequest.LeftType, linkRequest.Relation, linkRequest.RightType);
        if (backLinkDef is not null) return await CreateBackLinksAsync(linkRequest, backLinkDef);

        throw new MissingRelationException();
    }

    public async Task<IEnumerable<string>> DeleteLinkAsync(string scope, LinkRequest request)
    {
        var definition = GetDefinition(request.LeftType, request.Relation, request.RightType);
        // The lock, the transaction and deletedIds are all created inside the retry delegate, so
        // each attempt starts with a fresh lock, a fresh transaction and an empty result list.
        if (definition is not null)
            return await storageRetry.ExecuteAsync<IEnumerable<string>>(async () =>
            {
                var deletedIds = new List<string>();

                // The table lock is taken before the transaction. Because using declarations
                // dispose in reverse order, the transaction is released first and the lock last.
                using var @lock = await maintenanceLock.AccessStorageAsync(definition.LinkTable);
                using var transaction = await commands.CreateTransactionScopeAsync();

                // With no right ids, every link of this definition from the left id is removed in
                // one command. The returned list stays empty because the delete count is not read.
                if (request.RightIds is null || !request.RightIds.Any())
                {
                    var deleteRequest = commands.CreateDeleteRequest();
                    var commandCondition = new[]
                    {
                        new SimpleCommandCondition
                            { Key = LinkValueProps.LeftId, KeyValue = keyConverter.ToFilterValue(request.LeftId) },
                        new SimpleCommandCondition { Key = LinkValueProps.TypeId, KeyValue = definition.Id.ToString() }
                    };

                    await deleteRequest.ExecuteAsync(commandCondition, definition.LinkTable, transaction.Instance);
                }
                else
                {
                    foreach (var rightId in request.RightIds)
                    {
                        var rightIdFilter = keyConverter.ToFilterValue(rightId);

                        var deleteRequest = commands.CreateDeleteRequest();
                        var commandCondition = new[]
                        {
                            new SimpleCommandCondition
                            {
                                // Here the left id is parsed as a Guid, so a left id that is not a
                                // Guid throws FormatException. The branch above passes it through
                                // keyConverter instead.
                                Key = LinkValueProps.LeftId,
                                KeyValue = $"'{Guid.Parse(request.LeftId)}'"
                            },
                            new SimpleCommandCondition { Key = LinkValueProps.RightId, KeyValue = rightIdFilter },
                            new SimpleCommandCondition
                                { Key = LinkValueProps.TypeId, KeyValue = definition.Id.ToString() }
                        };

                        var deleteCount =
                            await deleteRequest.ExecuteAsync(commandCondition, definition.LinkTable,
                                transaction.Instance);

                        // Only right ids whose delete removed at least one row are reported. For
                        // example, right ids A and B where only A was linked yields [A].
                        if (deleteCount > 0)
                            deletedIds.Add(rightId);
                    }
                }

                // Commit runs only after every delete, so an exception thrown before this point
                // leaves none of them committed by this transaction.
                transaction.Instance.Commit();

                return deletedIds;
            });

        var backLinkDef = GetBackDefinition(request.LeftType, request.Relation, request.RightType);
        if (backLinkDef is not null) return await DeleteBackLinkAsync(request, backLinkDef);

        throw new MissingRelationException();
    }

    public async Task<long> DeleteLinksAsync(string scope, Types type, IEnumerable<Guid> ids)
    {
        var result = 0L;

        // Empty ids return 0 without touching storage.
        if (!ids.Any()) return result;

        var definitions = default(LinkDefinition[]);
        var backLinkDefs = default(LinkDefinition[]);

        // Both arrays are snapshots taken under the lock, so the delete commands that follow run
        // without holding it.
        lock (locker)
        {
            definitions = this.definitions.Where(_ => _.Type == type).ToArray();
            backLinkDefs = this.definitions.Where(_ => _.BackLinkType == type).ToArray();
        }

        if (!definitions.Any() && !backLinkDefs.Any()) return result;

        var deleteRequest = commands.CreateDeleteRequest();
        // For example, ids g1 and g2 become ('g1', 'g2'), which is used as the IN list.
        var filterIds = $"({string.Join(", ", ids.Select(id => $"'{id}'"))})";

        // Grouping by table sends one delete per table and ORs the type ids of all definitions
        // that share it. For example, ids 3 and 5 give (TypeId 3 OR TypeId 5) AND LeftId IN the
        // list.
        foreach (var definition in definitions.GroupBy(l => l.LinkTable))
        {
            var commandCondition =
                new RawCommandCondition()
                {
                    Query = definition.Select(linkDef => new SimpleCommandCondition(){
                        Key = LinkValueProps.TypeId,
                        KeyValue = linkDef.Id.ToString()
                    }).OrJoin()
                }.And(new SimpleCommandCondition(){
                    Expression = ConditionExpression.In,
                    Key = LinkValueProps.LeftId,
                    KeyValue = filterIds
                });

            // Row counts from every table are summed. These deletes pass the scope and take
            // neither a table lock nor a transaction.
            result += await deleteRequest.ExecuteAsync(commandCondition, definition.Key, scope);
        }

        // Back definitions store the deleted entities on the right side, so here the ids are
        // matched against RightId.
        foreach (var definition in backLinkDefs.GroupBy(l => l.LinkTable))
        {
            var commandCondition =
                new RawCommandCondition()
                {
                    Query = definition.Select(linkDef => new SimpleCommandCondition(){
                        Key = LinkValueProps.TypeId,
                        KeyValue = linkDef.Id.ToString()
                    }).OrJoin()
                }.And(new SimpleCommandCondition(){
                    Expression = ConditionExpression.In,
                    Key = LinkValueProps.RightId,
                    KeyValue = filterIds
                });

            result += await deleteRequest.ExecuteAsync(commandCondition, definition.Key, scope);
        }

        return result;
    }

    public async Task<IEnumerable<string>> InitializeAsync()
    {
        var definitions = await LoadDefinitionsAsync();

        var actions = definitions.Select(a => a.LinkTable).Distinct().ToArray();

        return actions;
    }

    /// <summary>
    /// Each right id is turned into the direct relation with the sides swapped. An id is reported
    /// only when that insert returns links.
    /// </summary>
    private async Task<IEnumerable<string>> CreateBackLinksAsync(LinkRequest backLinkRequest,
        LinkDefinition backLinkDef)
    {
        var addedLinks = new List<string>();

        foreach (var backLinkId in backLinkRequest.RightIds)
        {
            // The back definition's own types and relation are used. The original right id becomes
            // the left id, and the original left id becomes the only right id.
            var directRequest = new LinkRequest
            {
                LeftId = backLinkId,
                LeftType = backLinkDef.LeftType,
                RightType = backLinkDef.RightType,
                Relation = backLinkDef.Relation,
                RightIds = new[] { backLinkRequest.LeftId }
            };
            var linkIds = await InsertLinksAsync(directRequest, backLinkDef);

            if (linkIds.Any()) addedLinks.Add(backLinkId);
        }

        return addedLinks;
    }
}
