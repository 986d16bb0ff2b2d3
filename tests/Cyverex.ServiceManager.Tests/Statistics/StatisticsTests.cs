using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Service;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts;
using Cyverex.ServiceManager.Statistics.Extensions;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Statistics;

/// <summary>
/// The statistics module as AddStatisticsServices registers it, over a request service that hands
/// back the records a test gives (the store itself is SQL Server, which is not here).
/// </summary>
public class StatisticsTests
{
    private static ServiceProvider Build(Func<string, IEnumerable<GraphObject>> search, List<string>? written = null)
    {
        var requests = FakeOf<IRequestService>.Create((method, args) =>
        {
            if (method.Name == nameof(IRequestService.SearchAsync))
            {
                var response = new SearchResponse();
                response.SetResult(new CollectionSearchResultsEnumerator(search((string)args[0]!).ToArray()));
                return Task.FromResult(response);
            }
            if (method.Name == nameof(IRequestService.UpdateNoResponseAsync))
            {
                written?.Add((string)args[0]!);
            }
            return null;
        });
        var log = LogManager.GetLogger(typeof(StatisticsTests));
        return new ServiceCollection()
            .AddSingleton(log)
            .AddSingleton(requests)
            .AddSingleton<ITimeZones>(new TimeZones(log))
            .AddSingleton<IHostApplicationLifetime>(new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance))
            .AddCommonServices(new ConfigurationBuilder().Build())
            .AddStatisticsServices()
            .BuildServiceProvider();
    }

    private static GraphObject Record(string id, objectChangeType type, DateTime created) =>
        new(new Dictionary<string, object> { ["id"] = id, ["changeType"] = type, ["createdDateTime"] = new DateTimeOffset(created) });

    [Fact]
    public async Task ChangeCounters_AreAggregatedFromTheNewChangeRecords()
    {
        using var provider = Build(_ => throw new InvalidOperationException("the last day is read from the records handed in"));
        var changeStats = provider.GetRequiredService<IChangeStatsService>();
        var at = DateTime.UtcNow - TimeSpan.FromMinutes(5);

        await changeStats.UpdateAsync(new[]
        {
            Record("1", objectChangeType.created, at),
            Record("2", objectChangeType.created, at),
            Record("2", objectChangeType.deleted, at),   // the same record again is counted once
            Record("3", objectChangeType.deleted, at),
            Record("4", objectChangeType.modified, at + TimeSpan.FromMinutes(3)),
            Record("5", objectChangeType.none, at),      // no change type: no counter
            Record("6", objectChangeType.created, at - TimeSpan.FromHours(2)),   // outside the last hour
        });
        var minutes = (await changeStats.GetLastHourStatsAsync()).ToList();

        Assert.InRange(minutes.Count, 60, 61);
        Assert.Equal(2, minutes.Sum(m => m.created));
        Assert.Equal(1, minutes.Sum(m => m.deleted));
        Assert.Equal(1, minutes.Sum(m => m.modified));
        var minute = Assert.Single(minutes, m => m.created > 0);
        Assert.Equal(1, minute.deleted);
        Assert.Equal(0, minute.modified);
    }

    [Fact]
    public async Task ThreatStats_CountTheOpenThreatsBySeverity_AndStoreTheCounter()
    {
        var written = new List<string>();
        var searched = new List<string>();
        using var provider = Build(path =>
        {
            searched.Add(path);
            // the service asks for rules with open alerts grouped by severity with their count
            return new[]
            {
                new GraphObject(new Dictionary<string, object> { ["severity"] = severity.high, ["count"] = 3 }),
                new GraphObject(new Dictionary<string, object> { ["severity"] = severity.low, ["count"] = 2 }),
            };
        }, written);
        var threats = (ThreatSeverityStatsBaseService)provider.GetServices<IThreatStatsService>().Single(s => s.ThreatsCounterName == "ThreatsCounter");

        await threats.PostInitializeAsync();
        try
        {
            alertTimeLineItem? last = null;
            for (var i = 0; i < 100 && (last?.Get("high", 0) != 3 || written.Count == 0); i++)
            {
                await Task.Delay(100);
                last = (await threats.GetLastHourStatsAsync()).Last();
            }

            Assert.Equal(GraphPath.RiskAssessmentRules, searched.First());
            Assert.Equal(3, last!.Get("high", 0));
            Assert.Equal(2, last.Get("low", 0));
            Assert.Equal(0, last.Get("critical", 0));
            Assert.Contains(GraphPath.Build(GraphPath.Counters, "81F503CA-96A1-46BB-B2F3-A34A09A70468"), written);
        }
        finally
        {
            await threats.StopAsync();
        }
    }
}
