using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Notifications.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Queries;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts;
using Cyverex.ServiceManager.Statistics.Extensions;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Statistics;

/// <summary>
/// The statistics module's counters and monitor over a request service that hands back the records a test
/// gives (the store itself is SQL Server, which is not here).
/// </summary>
public class StatisticsEdgeCaseTests
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(StatisticsEdgeCaseTests));

    private static GraphObject Row(params (string Key, object Value)[] values) =>
        new(values.ToDictionary(v => v.Key, v => v.Value));

    internal static Task<SearchResponse> Found(IEnumerable<GraphObject> items)
    {
        var response = new SearchResponse();
        response.SetResult(new CollectionSearchResultsEnumerator(items.ToArray()));
        return Task.FromResult(response);
    }

    /// <summary>
    /// The aggregation service with one stored rule, whose query answers the given groups; the counter it
    /// creates is handed to <paramref name="created"/>.
    /// </summary>
    private static StatsAggregationService Aggregation(aggregationRule rule, GraphObject[] groups, List<simpleCounter> created)
    {
        var requests = FakeOf<IRequestService>.Create((method, args) => method.Name switch
        {
            nameof(IRequestService.SearchAllAsync) => Task.FromResult(new List<aggregationRule> { rule }),
            nameof(IRequestService.SearchAsync) => Found(groups),
            nameof(IRequestService.CreateAsync) => Created(created, (simpleCounter)args[1]!),
            _ => null,
        });
        var schema = FakeOf<ISchema>.Create((method, _) =>
            method.Name == nameof(ISchema.GetPropertiesLookup) ? new Dictionary<string, IEdmProperty>() : null);
        var displayTypes = FakeOf<IDisplayTypes>.Create((method, args) =>
            method.Name == nameof(IDisplayTypes.GetPropertyDisplayName) ? "Display " + args[1] : null);
        // groups with the same "name" are one group; the count is left out of the comparison
        var comparator = FakeOf<IGraphComparator>.Create((method, args) =>
        {
            var report = new GraphCompareReport();
            if (((GraphObject)args[0]!).Get("name") as string != ((GraphObject)args[1]!).Get("name") as string)
            {
                report.AddIgnored("name");
            }
            return report;
        });
        return new StatsAggregationService(requests, FakeOf<IQueriesService>.Create((_, _) => null),
            FakeOf<IQueryFactory>.Create((_, _) => null), FakeOf<IManagementSystems>.Create((_, _) => null),
            displayTypes, comparator, schema, Log);
    }

    private static Task<GraphObject> Created(List<simpleCounter> created, simpleCounter counter)
    {
        created.Add(counter);
        return Task.FromResult<GraphObject>(counter);
    }

    [Fact]
    public async Task TopElements_OtherEntry_SumsOnlyTheGroupsLeftOut_NotTheMandatoryOnes()
    {
        var rule = new aggregationRule
        {
            id = "rule-1", name = "by name", path = "users", targetType = "microsoft.graph.user",
            aggregateBy = new[] { "name" }, numberOfTopElements = 2, mandatoryElements = new[] { "D" },
        };
        var created = new List<simpleCounter>();
        var service = Aggregation(rule, new[]
        {
            Row(("name", "A"), ("count", 10)),
            Row(("name", "B"), ("count", 3)),
            Row(("name", "C"), ("count", 2)),
            Row(("name", "D"), ("count", 1)),
        }, created);

        await service.ProcessRuleAsync((await service.GetRulesAsync()).Single(), CancellationToken.None);

        var dataSet = Assert.Single(created).dataSet;
        Assert.Equal(new[] { "D", "A", "Other" }, dataSet.Select(v => v.Get("name") as string));
        // D is shown as its own row; Other holds B and C only
        Assert.Equal(5, dataSet.Single(v => "Other".Equals(v.Get("name"))).count);
        Assert.Equal(16, dataSet.Sum(v => v.count));
    }

    [Fact]
    public async Task RuleWithoutAggregateBy_StillWritesItsCounter()
    {
        var rule = new aggregationRule
        {
            id = "rule-2", name = "all users", counterName = "Users", path = "users", targetType = "microsoft.graph.user",
        };
        var created = new List<simpleCounter>();
        var service = Aggregation(rule, new[] { Row(("count", 4)) }, created);

        await service.ProcessRuleAsync((await service.GetRulesAsync()).Single(), CancellationToken.None);

        Assert.Equal("Users", Assert.Single(created).name);
    }

    private static StatisticsService Statistics(GraphObject counter)
    {
        var requests = FakeOf<IRequestService>.Create((method, _) =>
            method.Name == nameof(IRequestService.SearchFirstAsync) ? Task.FromResult(counter) : null);
        return new StatisticsService(requests, null!, null!, null!, Log);
    }

    [Fact]
    public async Task ProtectionStats_Totals_OfACounterWithoutTotals_AreNull()
    {
        var service = Statistics(Row(("objectType", "cyverex.graph.protectedItemsCounter"), ("name", "Protected objects")));

        Assert.Null(await service.GetSystemObjectsAsync("Total"));
    }

    [Fact]
    public async Task ProtectionStats_OfASystem_OfACounterWithoutSystems_AreNull()
    {
        var service = Statistics(Row(("objectType", "cyverex.graph.protectedItemsCounter"), ("name", "Protected objects")));

        Assert.Null(await service.GetSystemObjectsAsync("3f6c7a52-0d8e-4b8e-9a4f-1c2d3e4f5a6b"));
    }

    [Fact]
    public async Task EnablingPerformanceCounters_SendsPerformanceCounterSettings()
    {
        var sent = new List<object>();
        var requests = FakeOf<IRequestService>.Create((method, args) =>
        {
            if (method.Name == nameof(IRequestService.TryGetAsync))
            {
                return Task.FromResult(Row(("disabled", true)));
            }
            if (method.Name == nameof(IRequestService.UpdateAsync))
            {
                sent.Add(args[1]!);
            }
            return null;
        });
        var service = new PerfCounterSettingsService(requests, Log);
        await service.ReconfigureAsync();

        await service.EnableAsync();

        var update = Assert.IsType<perfCounterSettings>(Assert.Single(sent));
        Assert.False(update.disabled);
    }

    [Fact]
    public async Task PerformanceCounters_AtTheConfiguredLevel_AreCollected()
    {
        var requests = FakeOf<IRequestService>.Create((method, _) => method.Name == nameof(IRequestService.TryGetAsync)
            ? Task.FromResult(Row(("disabled", false), ("severity", severity.informational)))
            : null);
        var settings = new PerfCounterSettingsService(requests, Log);
        await settings.ReconfigureAsync();
        var counters = new PerfCounterService(FakeOf<IExecutionContextService>.Create((_, _) => null), settings, requests, Log);

        Assert.IsNotType<NullPerfCounter>(counters.CreateClientCounter("127.0.0.1", "v0/users", requestType.get));
    }

    [Fact]
    public async Task ChangeStatsMonitor_GoesOnPolling_AfterAFailedUpdate()
    {
        var calls = 0;
        var sources = FakeOf<INotificationSources>.Create((method, _) =>
        {
            if (method.Name == nameof(INotificationSources.GetAll) && Interlocked.Increment(ref calls) == 1)
            {
                throw new InvalidOperationException("the notification sources are not ready");
            }
            return method.Name == nameof(INotificationSources.GetAll) ? Array.Empty<NotificationSource>() : null;
        });
        using var provider = new ServiceCollection()
            .AddSingleton(Log)
            .AddStatisticsServices()
            .AddSingleton(FakeOf<IApplication>.Create((method, _) => method.Name == "get_State" ? ApplicationState.Started : null))
            .AddSingleton(FakeOf<IChangeStatsService>.Create((_, _) => null))
            .AddSingleton(FakeOf<INotificationService>.Create((_, _) => null))
            .AddSingleton(sources)
            .AddSingleton(Options.Create(new StatsSettings { MonitorChangeStatsInterval = TimeSpan.FromMilliseconds(20) }))
            .BuildServiceProvider();
        var monitor = (IHostedService)provider.GetRequiredService<IChangeStatesMonitor>();

        await monitor.StartAsync(CancellationToken.None);
        try
        {
            for (var i = 0; i < 100 && Volatile.Read(ref calls) < 3; i++)
            {
                await Task.Delay(50);
            }
        }
        finally
        {
            await monitor.StopAsync(CancellationToken.None);
        }

        Assert.True(Volatile.Read(ref calls) >= 3, $"polled {calls} time(s)");
    }
}
