using System.Collections.Concurrent;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Backup.Policies;
using Cyverex.ServiceManager.Jobs;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Tests.Storage;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Jobs;

// Hangfire keeps its storage in one global (JobStorage.Current), which the service's start replaces too.
[Collection("Hangfire's global storage")]
public class JobsEdgeCaseTests
{
    private static readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> ran = new();

    private static TaskCompletionSource<bool> Ran(string value) =>
        ran.GetOrAdd(value, _ => new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));

    /// <summary>The work of the queued job; Hangfire calls it on one of its workers.</summary>
    public static Task Work(string value)
    {
        Ran(value).TrySetResult(true);
        return Task.CompletedTask;
    }

    private static async Task<WebApplication> StartJobEngineAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["JobSettings:UseMemoryStorage"] = "true",
            ["JobSettings:MaxWorkers"] = "2",
        });
        builder.Services.AddSingleton(log4net.LogManager.GetLogger(typeof(JobsEdgeCaseTests)));
        builder.Services.AddSingleton(FakeOf<IDatabaseConnectionService>.Create((_, _) => null));
        builder.Services.AddSingleton(FakeOf<IJsonSerializer>.Create((_, _) => null));
        builder.Services.AddJobServices(builder.Configuration);
        var app = builder.Build();
        app.UseJobServices();
        await app.StartAsync();
        return app;
    }

    [Fact]
    public async Task Job_QueuedWithoutAPriority_Runs()
    {
        await using var app = await StartJobEngineAsync();

        app.Services.GetRequiredService<IBackgroundJobs>().Enqueue(() => Work("no priority"));

        Assert.True(await Ran("no priority").Task.WaitAsync(TimeSpan.FromSeconds(20)));
        await app.StopAsync();
    }

    [Fact]
    public async Task NativeJob_ThatSucceeded_IsNotRunning()
    {
        await using var app = await StartJobEngineAsync();
        var nativeId = app.Services.GetRequiredService<IBackgroundJobs>().Enqueue(() => Work("finished"), rulePriority.high);
        await Ran("finished").Task.WaitAsync(TimeSpan.FromSeconds(30));
        var monitoring = app.Services.GetRequiredService<IJobMonitoring>();
        for (var i = 0; i < 100 && monitoring.GetNativeRunHistory(nativeId).LastOrDefault()?.StateName != "Succeeded"; i++)
        {
            await Task.Delay(100);
        }

        Assert.False(monitoring.IsNativeJobRunning(nativeId));
        await app.StopAsync();
    }

    [Fact]
    public async Task UpdateJob_RegistersTheRecurringJobWithTheJobsPriority()
    {
        var stored = new job { name = "Backup", priority = rulePriority.low };
        // the store loads only the properties asked for
        var traits = FakeOf<IJobTraits>.Create((method, args) =>
        {
            if (method.Name != nameof(IJobTraits.GetRuleAsync))
                return null;
            var loaded = new job();
            foreach (var name in ((string[])args[1]!).Where(stored.IsValueSet))
                loaded.Set(name, stored.Get(name));
            return Task.FromResult<rule>(loaded);
        });
        var priorities = new List<rulePriority>();
        var recurringJobs = FakeOf<IRecurringJobs>.Create((method, args) =>
        {
            if (method.Name == nameof(IRecurringJobs.Update))
                priorities.Add((rulePriority)args[3]!);
            return null;
        });
        var manager = new JobManager(log4net.LogManager.GetLogger(typeof(JobsEdgeCaseTests)), traits, recurringJobs,
            FakeOf<IJobDataService>.Create((_, _) => null), FakeOf<IBackgroundJobs>.Create((_, _) => null),
            FakeOf<IJobMonitoring>.Create((_, _) => null), FakeOf<IJobArguments>.Create((_, _) => null), null,
            FakeOf<IApplication>.Create((_, _) => null));

        await manager.UpdateJobAsync("backup");

        Assert.Equal(new[] { rulePriority.low }, priorities);
    }

    /// <summary>
    /// The job data upgrade from before version 141 over one page of action records holding legacy messages; the
    /// Messages table is there, so a finished copy drops the legacy column.
    /// </summary>
    private static JobsUpgrader MessageUpgrader(GraphObject[] records, Func<string, object?> deserialize,
        Func<IEnumerable<GraphObject>, Task<BatchResponse>> save, List<string> executed)
    {
        var searches = 0;
        var requests = FakeOf<IRequestService>.Create((method, args) =>
        {
            if (method.Name == nameof(IRequestService.SearchAsync))
            {
                var response = new SearchResponse();
                response.SetResult(new CollectionSearchResultsEnumerator(searches++ == 0 ? records : Array.Empty<GraphObject>()));
                return Task.FromResult(response);
            }
            if (method.Name == nameof(IRequestService.BatchCreateAsync))
            {
                return save((IEnumerable<GraphObject>)args[1]!);
            }
            return null;
        });
        var serializer = FakeOf<IJsonSerializer>.Create((method, args) =>
            method.Name == nameof(IJsonSerializer.Deserialize) ? deserialize((string)args[0]!) : null);
        var schema = FakeOf<IDatabaseSchema>.Create((method, _) => method.Name == nameof(IDatabaseSchema.IsTablePresent) ? true : null);
        var commands = FakeOf<IDatabaseCommands>.Create((method, args) =>
        {
            if (method.Name == "get_" + nameof(IDatabaseCommands.Schema))
            {
                return schema;
            }
            if (method.Name == nameof(IDatabaseCommands.TryExecuteAsync) && args[0] is IEnumerable<string> sql)
            {
                executed.AddRange(sql);
            }
            return null;
        });
        return new JobsUpgrader(requests, commands, serializer, FakeOf<IEntitySchemaRegistry>.Create((_, _) => null),
            FakeOf<IScheduleConverter>.Create((_, _) => null), FakeOf<IJobNotificationRuleService>.Create((_, _) => null),
            log4net.LogManager.GetLogger(typeof(JobsEdgeCaseTests)));
    }

    private static GraphObject ActionRecord(string legacyMessages) =>
        new(new Dictionary<string, object> { ["id"] = Guid.NewGuid().ToString(), ["name"] = "Backup", ["legacyMessages"] = legacyMessages });

    [Fact]
    public async Task MessageUpgrade_WhoseSaveFails_KeepsTheLegacyColumn()
    {
        var executed = new List<string>();
        var upgrader = MessageUpgrader(new[] { ActionRecord("[{}]") }, _ => new[] { new actionMessage { message = "done" } },
            _ => Task.FromException<BatchResponse>(new TimeoutException("storage is busy")), executed);

        await Assert.ThrowsAsync<TimeoutException>(() => upgrader.UpgradeAsync(140, 141));

        Assert.DoesNotContain(executed, sql => sql.Contains("DROP COLUMN", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task MessageUpgrade_CopiesTheRecordsAfterAnUnreadableOne()
    {
        var saved = new List<string>();
        var upgrader = MessageUpgrader(new[] { ActionRecord("not json"), ActionRecord("[{}]") },
            text => text == "not json" ? throw new FormatException("not json") : new[] { new actionMessage { message = "done" } },
            messages =>
            {
                saved.AddRange(messages.Select(m => m.Get<string>("message")));
                return Task.FromResult(new BatchResponse());
            }, new List<string>());

        await upgrader.UpgradeAsync(140, 141);

        Assert.Equal("done", Assert.Single(saved));
    }

    // the job notification policy, like every built-in policy, has an id of its own, so disabling
    // another policy by id leaves it running
    [Fact]
    public void BuiltinPolicies_EachHaveAnIdOfTheirOwn()
    {
        var ids = typeof(BuiltinPolicyId).GetFields().Select(f => (Guid)f.GetValue(null)!).ToList();

        Assert.Equal(ids.Count, ids.Distinct().Count());
    }
}
