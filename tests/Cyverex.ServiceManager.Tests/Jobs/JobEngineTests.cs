using Cyverex.ServiceManager.Jobs;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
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
public class JobEngineTests
{
    private static readonly TaskCompletionSource<string> ran = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The work of the queued job; Hangfire calls it on one of its workers.</summary>
    public static Task Work(string value)
    {
        ran.TrySetResult(value);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task Job_queued_through_the_job_service_runs_on_in_memory_storage_and_its_state_is_reported()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        // the section AddJobServices reads; memory storage is its default, set here as a settings file would
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["JobSettings:UseMemoryStorage"] = "true",
            ["JobSettings:MaxWorkers"] = "2",
        });
        builder.Services.AddSingleton(log4net.LogManager.GetLogger(typeof(JobEngineTests)));
        // the database and the serializer are not used while Hangfire keeps its jobs in memory
        builder.Services.AddSingleton(FakeOf<IDatabaseConnectionService>.Create((_, _) => null));
        builder.Services.AddSingleton(FakeOf<IJsonSerializer>.Create((_, _) => null));
        builder.Services.AddJobServices(builder.Configuration);
        await using var app = builder.Build();
        app.UseJobServices();
        await app.StartAsync();

        var jobs = app.Services.GetRequiredService<IBackgroundJobs>();
        var nativeId = jobs.Enqueue(() => Work("done"), rulePriority.high);

        Assert.Equal("done", await ran.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        var monitoring = app.Services.GetRequiredService<IJobMonitoring>();
        NativeJobRunInfo[] history = [];
        for (var i = 0; i < 100 && history.LastOrDefault()?.StateName != "Succeeded"; i++)
        {
            await Task.Delay(100);
            history = monitoring.GetNativeRunHistory(nativeId).ToArray();
        }
        // queued on the priority's queue, processed, succeeded
        Assert.Equal(new[] { "Enqueued", "Processing", "Succeeded" }, history.Select(h => h.StateName));
        await app.StopAsync();
    }
}
