using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Retention;
using Cyverex.ServiceManager.Retention.Contracts;
using Cyverex.ServiceManager.Retention.Contracts.Services;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Retention;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Retention;

/// <summary>
/// The retention service and the retention job action; the store is a stand-in.
/// </summary>
public class RetentionTests
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(RetentionTests));

    [Fact]
    public async Task PerGroupRule_LimitsTheItemsWithoutAGroupToo()
    {
        var filters = new List<string?>();
        var storage = FakeOf<IDatabaseRetentionService>.Create((m, a) =>
        {
            if (m.Name == nameof(IDatabaseRetentionService.PrepareQueryAsync))
            {
                filters.Add((string?)a[2]);
                return Task.FromResult(new RetentionQuery());
            }
            return m.Name == nameof(IDatabaseRetentionService.ExecuteQueryAsync) ? Task.FromResult(new RetentionResult()) : null;
        });
        // the grouped query answers one named group and the group of items whose property is not set
        var requests = FakeOf<IRequestService>.Create((m, a) =>
        {
            if (m.Name != nameof(IRequestService.SearchAsync))
                return null;
            var response = new SearchResponse();
            response.SetResult(new CollectionSearchResultsEnumerator(new[]
            {
                new GraphObject(new Dictionary<string, object> { ["agentName"] = "dc01" }),
                new GraphObject(),
            }));
            return Task.FromResult(response);
        });
        var service = new RetentionService(Log, null!, FakeOf<IQueryFactory>.Create((_, _) => null), null!, null!, storage,
            FakeOf<ILicenseCheck>.Create((_, _) => null), requests);

        await service.PerformRetentionAsync(new retentionRule
        {
            name = "agent events",
            path = "agentEvents",
            retentionPolicy = new retentionPolicyByObject { objectCount = 50, groupProperty = "agentName", orderProperty = "createdDateTime" },
        }, CancellationToken.None);

        Assert.Equal(new[] { "agentName eq 'dc01'", "agentName eq null" }, filters);
    }

    [Fact]
    public async Task RulesOfOnePath_AreAskedOfTheStoreByThatPath()
    {
        var filters = new List<string?>();
        var requests = FakeOf<IRequestService>.Create((m, a) =>
        {
            if (m.Name != nameof(IRequestService.SearchAsync))
                return null;
            filters.Add(((IEnumerable<QueryOption>?)a[2])?.OfType<FilterOption>().Single().Value);
            var response = new SearchResponse();
            response.SetResult(new CollectionSearchResultsEnumerator(Array.Empty<GraphObject>()));
            return Task.FromResult(response);
        });
        var service = new RetentionService(Log, null!, FakeOf<IQueryFactory>.Create((_, _) => null), null!, null!, null!,
            FakeOf<ILicenseCheck>.Create((_, _) => null), requests);

        await service.GetRulesAsync(GraphPath.BackupSets);

        Assert.Equal(new[] { "path eq 'recovery%2FbackupSets'" }, filters);
    }

    [Fact]
    public async Task CancelledRetentionJob_StopsInsteadOfReportingSuccess()
    {
        var retention = FakeOf<IRetentionService>.Create((m, a) => m.Name switch
        {
            nameof(IRetentionService.GetRulesAsync) => Task.FromResult<IEnumerable<retentionRule>>(new[]
            {
                new retentionRule { name = "jobs", path = "jobs" },
                new retentionRule { name = "alerts", path = "alerts" },
            }),
            nameof(IRetentionService.PerformRetentionAsync) => Task.FromResult(new RetentionResult()),
            _ => null,
        });
        var action = new RetentionAction(retention, FakeOf<IRequestService>.Create((_, _) => null), FakeOf<IQueryFactory>.Create((_, _) => null),
            FakeOf<IDisplayTypes>.Create((_, _) => null), FakeOf<IRetentionAlertService>.Create((_, _) => null), Log);
        // the job was stopped before the action reached its rules
        using var stop = new CancellationTokenSource();
        stop.Cancel();
        var job = FakeOf<IJobContext>.Create((_, _) => null);
        var messages = FakeOf<IActionMessages>.Create((_, _) => null);
        var context = FakeOf<IJobActionContext>.Create((m, _) => m.Name switch
        {
            "get_JobContext" => job,
            "get_Messages" => messages,
            "get_CancellationToken" => stop.Token,
            "get_IsCancellationRequested" => true,
            "GetConfig" => new retentionActionConfig { name = "retention" },
            _ => null,
        });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => action.ExecuteAsync(context));
    }
}
