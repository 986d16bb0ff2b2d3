using Cyverex.ServiceManager.Common.Encryption;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Service.Contracts.Settings;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.SQL;
using log4net;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Storage;

/// <summary>
/// Storage jobs on plain input: loading a LocalDB connection and counting with an arithmetic
/// $filter.
/// </summary>
public class StorageTests
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(StorageTests));

    [Fact]
    public void Load_LocalDbFileUnderTheDataDirectory_KeepsThePlaceholder()
    {
        var (settings, options, _) = StorageSettingsTests.Create(new DataEncryption(new EphemeralDataProtectionProvider()),
            @"Data Source=(localdb)\MSSQLLocalDB;AttachDbFilename=|DataDirectory|\Cyverex.mdf;Integrated Security=true");

        settings.Load();

        Assert.Equal(@"|DataDirectory|\Cyverex.mdf", new SqlConnectionStringBuilder(options.Value.ConnectionString).AttachDBFilename);
    }

    [Fact]
    public async Task Count_FilterWithArithmetic_KeepsTheOperator()
    {
        var model = new EdmModel();
        var agent = new EdmEntityType("cyverex.graph", "agent");
        agent.AddKeys(agent.AddStructuralProperty("id", EdmPrimitiveTypeKind.String, false));
        agent.AddStructuralProperty("version", EdmPrimitiveTypeKind.Int32, false);
        model.AddElement(agent);
        var container = new EdmEntityContainer("cyverex.graph", "container");
        model.AddElement(container);
        var agents = container.AddEntitySet("agents", agent);
        var filter = new ODataQueryOptionParser(model, agent, agents, new Dictionary<string, string> { ["$filter"] = "version add 1 gt 3" }).ParseFilter();

        var table = FakeOf<IEntitySchema>.Create((method, args) => method.Name switch
        {
            "get_" + nameof(IEntitySchema.TableName) => "Agents",
            "get_" + nameof(IEntitySchema.MainEntityType) => agent,
            nameof(IEntitySchema.GetFullColumn) => new SelectedColumn { Name = (string)args[0]!, SelectClauseItem = $"[Agents].[{args[0]}]" },
            nameof(IEntitySchema.GetProperty) => new PropDefinition { Name = (string)args[0]!, FullColumn = $"[Agents].[{args[0]}]", Type = PropertyType.Column | PropertyType.Scalar },
            _ => null,
        });
        var path = FakeOf<IRequestPath>.Create((method, args) => method.Name == "get_" + nameof(IRequestPath.EntityType) ? agent : null);
        var options = FakeOf<IQueryOptions>.Create((method, args) => method.Name switch
        {
            "get_" + nameof(IQueryOptions.Path) => path,
            "get_" + nameof(IQueryOptions.Filter) => FakeOf<IQueryFilter>.Create((m, a) => m.Name == "get_" + nameof(IQueryFilter.Expression) ? filter.Expression : null),
            _ => null,
        });
        var builder = new QueryBuilder(null!, Options.Create(new ODataSettings()), FakeOf<ILinkService>.Create((m, a) => null),
            FakeOf<IKeyConverter>.Create((m, a) => null), FakeOf<IEntitySchemaRegistry>.Create((m, a) => m.Name == nameof(IEntitySchemaRegistry.GetSchema) ? table : null),
            FakeOf<IColumnSelector>.Create((m, a) => null), FakeOf<ITimeZones>.Create((m, a) => null), Log);

        var sql = (await builder.BuildCountQueryAsync(options)).Command.Build();

        Assert.Contains("[Agents].[version] + 1 > 3", sql);
    }
}
