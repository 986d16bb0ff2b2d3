using Cyverex.Agent.ForestRecovery.Client;
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.Agent.ForestRecovery.Tests;

/// <summary>
/// The command loop in local mode: the management worker takes a command file from DropDir, the worker
/// engine runs it and the channel writes the results beside it.
/// </summary>
public class CommandLoopTests
{
    [Fact]
    public async Task A_command_file_in_DropDir_is_run_and_answered()
    {
        using var host = new AgentHost();
        var channel = Assert.IsType<LocalFileChannel>(host.Services.GetRequiredService<ICommunicationChannel>());
        channel.DropDirPath = Path.Combine(host.WorkDir, "DropDir");
        Directory.CreateDirectory(channel.DropDirPath);
        File.WriteAllText(Path.Combine(channel.DropDirPath, "echo.json"), "{\"name\":\"Echo2\",\"EchoString2\":\"x\"}");

        var management = host.Services.GetRequiredService<ManagementWorker>();
        var engine = host.Services.GetRequiredService<WorkerEngine>();
        await engine.StartAsync(CancellationToken.None);
        await management.StartAsync(CancellationToken.None);

        var resultFile = Path.Combine(channel.DropDirPath, "Echo2.result");
        for (var i = 0; i < 100 && !File.Exists(resultFile); i++)
        {
            await Task.Delay(100);
        }
        await management.StopAsync(CancellationToken.None);
        await engine.StopAsync(CancellationToken.None);

        var result = File.ReadAllText(resultFile);
        Assert.Contains("\"Output\":\"EchoString2\"", result);
        Assert.Contains("\"ExecutionResult\":\"success\"", result);
        // the command file is renamed away from *.json so it is not taken again
        Assert.Empty(Directory.GetFiles(channel.DropDirPath, "*.json"));
        Assert.True(File.Exists(Path.Combine(channel.DropDirPath, "Echo2.report")));
    }

    [Fact]
    public async Task Stopping_an_idle_agent_ends_its_loops_without_a_fault()
    {
        using var host = new AgentHost();
        var management = host.Services.GetRequiredService<ManagementWorker>();
        var engine = host.Services.GetRequiredService<WorkerEngine>();
        await engine.StartAsync(CancellationToken.None);
        await management.StartAsync(CancellationToken.None);
        await Task.Delay(200);

        await management.StopAsync(CancellationToken.None);
        await engine.StopAsync(CancellationToken.None);

        Assert.False(engine.ExecuteTask!.IsFaulted, engine.ExecuteTask.Exception?.ToString());
        Assert.False(management.ExecuteTask!.IsFaulted, management.ExecuteTask.Exception?.ToString());
    }
}
