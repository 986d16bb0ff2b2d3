using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Service.Contracts.Settings;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.SQL;
using log4net;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Storage;

/// <summary>
/// The OData query to T-SQL translation of the storage module: QueryBuilder turns the parsed
/// $filter, $orderby, $skip and $top of a request into the SELECT text for the entity's table.
/// </summary>
public class QueryTranslationTests
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(QueryTranslationTests));

    private static (EdmModel Model, EdmEntityType Agent, EdmEntitySet Agents) BuildModel()
    {
        var model = new EdmModel();
        var agent = new EdmEntityType("cyverex.graph", "agent");
        agent.AddKeys(agent.AddStructuralProperty("id", EdmPrimitiveTypeKind.String, false));
        agent.AddStructuralProperty("name", EdmPrimitiveTypeKind.String, true);
        agent.AddStructuralProperty("disabled", EdmPrimitiveTypeKind.Boolean, false);
        agent.AddStructuralProperty("version", EdmPrimitiveTypeKind.Int32, false);
        model.AddElement(agent);
        var container = new EdmEntityContainer("cyverex.graph", "container");
        model.AddElement(container);
        var agents = container.AddEntitySet("agents", agent);
        return (model, agent, agents);
    }

    private static async Task<string> TranslateAsync(string filter, string orderBy, int skip, int top, string? expand = null)
    {
        var (model, agent, agents) = BuildModel();
        var parser = new ODataQueryOptionParser(model, agent, agents, new Dictionary<string, string>
        {
            ["$filter"] = filter,
            ["$orderby"] = orderBy,
        });
        var filterClause = parser.ParseFilter();
        var orderClause = parser.ParseOrderBy();

        // The Agents table holds one column per property of the entity type.
        var table = FakeOf<IEntitySchema>.Create((method, args) => method.Name switch
        {
            "get_" + nameof(IEntitySchema.TableName) => "Agents",
            "get_" + nameof(IEntitySchema.MainEntityType) => agent,
            nameof(IEntitySchema.GetFullColumn) => new SelectedColumn { Name = (string)args[0]!, SelectClauseItem = $"[Agents].[{args[0]}]" },
            nameof(IEntitySchema.GetProperty) => new PropDefinition { Name = (string)args[0]!, FullColumn = $"[Agents].[{args[0]}]", Type = PropertyType.Column | PropertyType.Scalar },
            nameof(IEntitySchema.GetPrimaryKeyProperty) => new PropDefinition { Name = "persistentId", FullColumn = "[Agents].[persistentId]" },
            nameof(IEntitySchema.GetEntityKeyColumnAlias) => "[Agents].[id]",
            _ => null,
        });
        var registry = FakeOf<IEntitySchemaRegistry>.Create((method, args) => method.Name == nameof(IEntitySchemaRegistry.GetSchema) ? table : null);
        var path = FakeOf<IRequestPath>.Create((method, args) => method.Name == "get_" + nameof(IRequestPath.EntityType) ? agent : null);
        var columns = FakeOf<IColumnSelector>.Create((method, args) => method.Name switch
        {
            nameof(IColumnSelector.GetColumns) => new[] { new SelectedColumn { Name = "id", SelectClauseItem = "[Agents].[id]" }, new SelectedColumn { Name = "name", SelectClauseItem = "[Agents].[name]" } },
            nameof(IColumnSelector.GetExpansionColumns) => new ExpandedColumns { Scope = "manager", ScopeKeyColumn = "[J7].[id]", Expressions = new[] { "[J7].[name] AS [manager.name]" } },
            _ => null,
        });
        // The manager navigation is a key link: the agent row holds its manager's id.
        var links = FakeOf<ILinkService>.Create((method, args) => method.Name == nameof(ILinkService.GetReferences) && (string)args[1]! == "manager"
            ? new[] { new Reference { Id = 7, LeftType = "Agents", RightType = "Agents", LeftKey = "managerId", Flags = LinkFlags.KeyLink, IsBackLink = true } }
            : null);
        var options = FakeOf<IQueryOptions>.Create((method, args) => method.Name switch
        {
            "get_" + nameof(IQueryOptions.Path) => path,
            "get_" + nameof(IQueryOptions.Filter) => filterClause is null ? null : FakeOf<IQueryFilter>.Create((m, a) => m.Name == "get_" + nameof(IQueryFilter.Expression) ? filterClause.Expression : null),
            "get_" + nameof(IQueryOptions.Order) => orderClause is null ? null : FakeOf<IQueryOrder>.Create((m, a) => m.Name switch
            {
                "get_" + nameof(IQueryOrder.Expression) => orderClause.Expression,
                "get_" + nameof(IQueryOrder.Direction) => orderClause.Direction,
                _ => null,
            }),
            "get_" + nameof(IQueryOptions.Attributes) => FakeOf<IQueryAttributes>.Create((m, a) => m.Name == "get_" + nameof(IQueryAttributes.Expanded) && expand != null ? new[] { expand } : null),
            "get_" + nameof(IQueryOptions.Skip) => skip,
            "get_" + nameof(IQueryOptions.Top) => top,
            _ => null,
        });

        var builder = new QueryBuilder(null!, Options.Create(new ODataSettings { DefaultPageSize = 300 }), links,
            FakeOf<IKeyConverter>.Create((m, a) => null), registry, columns, FakeOf<ITimeZones>.Create((m, a) => null), Log);

        var query = await builder.BuildSearchQueryAsync(options);
        return query.Command.Build();
    }

    [Fact]
    public async Task Search_FilterOrderAndPaging_BecomeWhereOrderByAndOffsetFetch()
    {
        var sql = await TranslateAsync("disabled eq false and (startswith(name,'dc') or version ge 3)", "name desc", 20, 10);

        Assert.StartsWith("SELECT [Agents].[id], [Agents].[name] FROM Agents WHERE ", sql);
        Assert.Contains("[Agents].[disabled] = 'false'", sql);
        Assert.Contains("[Agents].[name] LIKE N'dc%'", sql, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("[Agents].[version] >= 3", sql);
        Assert.Contains(" OR ", sql);
        Assert.EndsWith("ORDER BY [Agents].[name] DESC OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY ", sql);
    }

    [Fact]
    public async Task Search_QuotesInAValueAreDoubled_AndNoTopTakesTheDefaultPageSizeInKeyOrder()
    {
        var sql = await TranslateAsync("name eq 'o''brien; drop table Agents --'", null!, 0, 0);

        Assert.Contains("[Agents].[name] = N'o''brien; drop table Agents --'", sql);
        Assert.EndsWith("ORDER BY persistentId OFFSET 0 ROWS FETCH NEXT 300 ROWS ONLY ", sql);
    }

    [Fact]
    public async Task Search_ExpandedNavigation_JoinsTheLinkedTableAndSelectsItsColumns()
    {
        var sql = await TranslateAsync("disabled eq true", null!, 0, 5, expand: "manager");

        Assert.Contains("LEFT JOIN Agents AS J7 ON [Agents].[managerId] = [J7].[id]", sql);
        Assert.Contains("[J7].[name] AS [manager.name]", sql);
        Assert.Contains("[Agents].[disabled] = 'true'", sql);
        Assert.Contains("OFFSET 0 ROWS FETCH NEXT 5 ROWS ONLY", sql);
    }
}
