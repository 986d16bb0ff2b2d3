using Cyverex.Agent.Backup;
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Cyverex.Agent.ForestRecovery.Client.Extensions;
using Cyverex.Agent.ForestRecovery.Common.Extensions;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Extensions;
using Cyverex.Agent.ForestRecovery.Extensions;
using Cyverex.Agent.ForestRecovery.Logging;
using Cyverex.Agent.ForestRecovery.Storage.Extensions;
using Cyverex.Agent.ForestRecovery.Workers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

// The tests change the process's current directory (where the agent keeps its state files) and share the
// agent's drop folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyverex.Agent.ForestRecovery.Tests;

/// <summary>
/// The agent's services registered as Program registers them (local mode unless the settings name a service
/// endpoint), with short polling intervals, in a fresh working folder of its own.
/// </summary>
public sealed class AgentHost : IDisposable
{
    private readonly string previousDirectory = Directory.GetCurrentDirectory();
    private readonly bool ownsWorkDir;

    public AgentHost(Action<IServiceCollection>? replace = null, string? workDir = null, Dictionary<string, string?>? settings = null)
    {
        WorkDir = workDir ?? Directory.CreateTempSubdirectory("agent-test-").FullName;
        ownsWorkDir = workDir == null;
        Directory.SetCurrentDirectory(WorkDir);

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["WorkerConfig:WorkerPollingTimeout"] = "50",
            ["WorkerConfig:CommandPollingTimeout"] = "50",
        }).AddInMemoryCollection(settings).Build();

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddLog4Net(configuration);
        services.AddSingleton<IConfiguration>(configuration);
        services.AddSingleton(configuration);
        services.AddConfigOptions(configuration)
            .AddCommonServices(configuration)
            .AddCoreServices(configuration)
            .AddClientServices(configuration)
            .AddStorageServices(configuration)
            .AddBackupServices(configuration)
            .AddRestoreServices(configuration)
            .AddNativeApiServices(configuration);
        services.AddSingleton<IWorkflow, Workflow>();
        services.AddSingleton<IWorkflowContextParams, WorkflowContextParams>();
        services.AddAgentActions();
        services.AddSingleton<WorkerEngine>();
        services.AddSingleton<ManagementWorker>();
        services.AddSingleton<InitializationWorker>();
        replace?.Invoke(services);
        Services = services.BuildServiceProvider();
    }

    public string WorkDir { get; }

    public ServiceProvider Services { get; }

    public IWorkflow Workflow => Services.GetRequiredService<IWorkflow>();

    public static Command Command(string id, string name, params (string Key, object? Value)[] parameters)
    {
        var command = new Command { Id = id, Name = name };
        foreach (var (key, value) in parameters)
        {
            command.Parameters[key] = value;
        }
        return command;
    }

    public void Dispose()
    {
        Services.Dispose();
        Directory.SetCurrentDirectory(previousDirectory);
        if (ownsWorkDir)
        {
            try { Directory.Delete(WorkDir, true); } catch (IOException) { }
        }
    }
}
