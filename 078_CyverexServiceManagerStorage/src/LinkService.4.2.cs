/*
 * Keeps link definitions, which are relations between a left type and a right type, in the
 * `LinkDefinition` table and mirrors them in the in-memory `definitions` list. Registration
 * matches incoming definitions against that list, then updates or inserts them inside one
 * transaction. Other methods create link tables, read link values from a given table, and check
 * whether an id still appears in any link table.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.SQL;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;



namespace Cyverex.ServiceManager.Storage;

public partial class LinkService : ILinkService, IStorageInitializer
{
    public async Task<IEnumerable<string>> GetLinkTablesAsync()
    {
        // Table names are taken from freshly loaded definitions and de-duplicated, because several
        // definitions can share one link table.
        var definitions = await LoadDefinitionsAsync();

        return definitions.Select(a => a.LinkTable).Distinct().ToArray();
    }

    public async Task RegisterAsync(IEnumerable<LinkDefinition> registration)
    {
        // The maintenance lock is taken with a null key, and all updates and inserts share one
        // transaction that commits only after the whole batch has run.
        using var @lock = await maintenanceLock.AccessStorageAsync(null);
        using var scope = await commands.CreateTransactionScopeAsync();

        foreach (var item in registration)
        {
            // External links given no right type are filed under "ExternalLinks", so matching and
            // storage always see a right type.
            if (item.Flags.HasFlag(LinkFlags.External) && string.IsNullOrEmpty(item.RightType))
            {
                item.RightType = "ExternalLinks";
            }

            // A definition's identity is the triple of left type, right type and relation, and a
            // match keeps the stored Id.
            var def = definitions.FirstOrDefault(a => a.LeftType == item.LeftType && a.RightType == item.RightType && a.Relation == item.Relation);

            if (def != null)
            {
                item.Id = def.Id;

                await UpdateDefinitionAsync(item, scope.Instance);

                // The cached entry is replaced by the incoming object, so the list holds the
                // values just written.
                definitions.Remove(def);
                definitions.Add(item);
            }
            else
            {
                var definition = definitions;
                definition.Add(await InsertDefinitionAsync(item, scope.Instance));
            }
        }

        scope.Instance.Commit();
    }

    public async Task CreateAsync(LinkDefinition definition)
    {
        using var scope = await commands.CreateTransactionScopeAsync();

        // A null LinkTable skips table creation, and only the definition row is inserted.
        if (definition.LinkTable != null)
        {
            await CreateLinkTableAsync(definition.LinkTable);
        }

        definition = await InsertDefinitionAsync(definition, scope.Instance);

        scope.Instance.Commit();
    }
}

public partial class LinkService
{
    private async Task<LinkDefinition> InsertDefinitionAsync(LinkDefinition definition, ITransactionScope scope)
    {
        // The insert returns the generated Id column, which is cast to long and written back onto
        // the same definition object that is returned.
        var result = await insertRequest.ExecuteAsync("LinkDefinition", scope, false, LinkDefProps.Id);

        definition.Id = (long)result[LinkDefProps.Id];

        logger.Info($"Link definition created {definition.Id}. {definition.LeftType} > {definition.Relation} > {definition.RightType} ({definition.Flags})");

        return definition;
    }

    private async Task UpdateDefinitionAsync(LinkDefinition definition, ITransactionScope scope)
    {
        // The update targets exactly one row, chosen by the definition's Id as a string key.
        var condition = new SimpleCommandCondition
        {
            Key = LinkDefProps.Id,
            KeyValue = definition.Id.ToString()
        };

        await request.ExecuteAsync(new[] { condition }, "LinkDefinition", scope);

        logger.Info($"Link definition updated {definition.Id}. {definition.LeftType} > {definition.Relation} > {definition.RightType} ({definition.Flags})");
    }
}

public partial class LinkService
{
    public async Task<ReferenceValue[]> FindValuesAsync(string targetTable, string? idFilter)
    {
        using var @lock = await maintenanceLock.AccessStorageAsync(targetTable);

        var columns = $"{LinkValueProps.Id}, {LinkValueProps.LeftId}, {LinkValueProps.RightId}, {LinkValueProps.TypeId}";

        // idFilter is inserted as a raw SQL condition, and an empty or null filter returns every
        // row of the table.
        var where = string.IsNullOrEmpty(idFilter) ? string.Empty : $" WHERE {idFilter}";

        var results = await commands.CreateQueryRequest().QueryAsync<LinkValue>(new($"SELECT {columns} FROM {targetTable}{where}", targetTable));

        // LeftId and RightId are turned into strings with the "N" format specifier.
        return results.Select(item => new ReferenceValue { Id = item.Id, LeftId = item.LeftId.ToString("N"), RightId = item.RightId.ToString("N"), TypeId = item.TypeId }).ToArray();
    }
}

public partial class LinkService
{
    public async Task<bool> IsInUseAsync(long id, IList<Reference> refs)
    {
        using var @lock = await maintenanceLock.AccessStorageAsync(id);

        // One COUNT query runs per link table. For example, refs with Ids 3 and 5 in the same
        // table give a type condition of "TypeId=3 OR TypeId=5", combined with the id matching
        // either side.
        var grouping = refs.GroupBy(item => item.LinkTable);

        foreach (var group in grouping)
        {
            var query = $"({string.Join(" OR ", group.Select(item => $"{LinkValueProps.TypeId}={item.Id}"))}) AND ";
            query += $"({LinkValueProps.LeftId}={keyConverter.ToFilterValue(id)} OR {LinkValueProps.RightId}={keyConverter.ToFilterValue(id)})";

            if (await commands.CreateQueryRequest().QuerySingleAsync<int>(new($"SELECT COUNT(*) FROM {group.Key} WHERE {query}", group.Key)) > 0)
            {
                // The method returns at the first table with a match, and an empty refs list
                // returns false without querying.
                return true;
            }
        }

        return false;
    }
}
