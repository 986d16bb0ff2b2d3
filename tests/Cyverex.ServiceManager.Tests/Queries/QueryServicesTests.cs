using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Backup;
using Cyverex.ServiceManager.Configuration;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Jobs;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Queries;
using Cyverex.ServiceManager.Queries.Extensions;
using Cyverex.ServiceManager.Schema;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Scripting.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Tests.Provider;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Queries;

/// <summary>
/// The query services as AddQueryServices registers them; the store and the directory are stand-ins.
/// </summary>
public class QueryServicesTests
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(QueryServicesTests));

    [Fact]
    public async Task HistoryQuery_SelectedInitiatorsWithoutServiceAccounts_KeepsOnlyTheSelectedNonServiceRecords()
    {
        // the schema modules that define the history records, built as SchemaLoader.Load does
        var model = QueryPipelineTests.Model(new ConfigurationSchemaBuilder(), new QueriesSchemaBuilder(), new JobsSchemaBuilder(), new HistorySchemaBuilder());

        IEnumerable<QueryPropAnnotation> annotations = new[]
        {
            new QueryPropAnnotation("cyverex.graph.historyRecord", new GraphObject(new Dictionary<string, object> { ["Name"] = "initiatorName", ["LogicalOperator"] = "or" })),
            new QueryPropAnnotation("cyverex.graph.historyRecord", new GraphObject(new Dictionary<string, object> { ["Name"] = "excludeServiceAccounts" })),
        };
        IEnumerable<PrincipalLookupResult> serviceAccounts = new[] { new PrincipalLookupResult { Id = "svc" } };
        using var provider = QueryPipelineTests.BuildServices(model, new ServiceCollection().AddQueryServices(), s => s
            .AddSingleton(FakeOf<IQueryAnnotations>.Create((m, a) => m.Name == nameof(IQueryAnnotations.GetTypeAnnotationsAsync) ? Task.FromResult(annotations) : null))
            .AddSingleton(FakeOf<ISystemAccounts>.Create((m, a) => Task.FromResult(serviceAccounts)))
            .AddSingleton(FakeOf<IAnnotationHelper>.Create((m, a) => null))
            .AddSingleton(FakeOf<IScriptingService>.Create((m, a) => null))
            .AddSingleton(FakeOf<IRequestService>.Create((m, a) => null)));

        var query = new GraphObject(new Dictionary<string, object>
        {
            ["targetType"] = "cyverex.graph.historyRecord",
            ["commonConditions"] = new GraphObject(new Dictionary<string, object> { ["initiatorName"] = new[] { "alice", "bob" }, ["excludeServiceAccounts"] = true }),
        });
        var filter = await provider.GetRequiredService<IQueriesService>().BuildFilterAsync(query);

        var records = new[] { ("alice", "u1"), ("alice", "svc"), ("carol", null), ("bob", null) }
            .Select(r => new GraphObject(new Dictionary<string, object> { ["initiatorName"] = r.Item1, ["initiatorId"] = r.Item2 }));
        var options = provider.GetRequiredService<IQueryFactory>().CreateOptions("history/changeRecords", new QueryOption[] { new FilterOption(filter) });
        Assert.Equal(new[] { "alice:u1", "bob:" },
            provider.GetRequiredService<IQueryBinder>().ApplyToGraph(records, options).Select(r => r.Get<string>("initiatorName") + ":" + r.Get<string>("initiatorId")));
    }

    [Fact]
    public async Task DictionaryUpdate_DirectorySearchFails_KeepsTheStoredLocations()
    {
        var cleaned = new List<string>();
        using var provider = new ServiceCollection()
            .AddQueryServices()
            .AddSingleton(Log)
            // the directory search fails, as a request does on a transient error
            .AddSingleton(FakeOf<IRequestService>.Create((m, a) => throw new InvalidOperationException("request failed")))
            .AddSingleton(FakeOf<IDataCopyService>.Create((m, a) =>
            {
                if (m.Name == nameof(IDataCopyService.CleanTargetAsync))
                    cleaned.Add((string)a[1]!);
                return null;
            }))
            .AddSingleton(FakeOf<IDatabaseCommands>.Create((m, a) => null))
            .AddSingleton(FakeOf<ISchemaIdGenerator>.Create((m, a) => null))
            .AddSingleton(FakeOf<IDistinguishedNameParser>.Create((m, a) => null))
            .AddSingleton(FakeOf<IAnnotationHelper>.Create((m, a) => null))
            .AddSingleton(FakeOf<IDisplayTypes>.Create((m, a) => null))
            .BuildServiceProvider();

        await provider.GetRequiredService<IDictionaryService>().UpdateAsync();

        Assert.DoesNotContain("Locations", cleaned);
    }
}
