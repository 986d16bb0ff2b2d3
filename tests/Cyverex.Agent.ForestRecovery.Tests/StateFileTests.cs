using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.Agent.ForestRecovery.Tests;

/// <summary>
/// What the agent keeps across a restart (a reboot during a workflow): the workflow's context and queue
/// (WorkflowContext.json, WorkflowActions.json) and the worker's state (WorkerState.json).
/// </summary>
public class StateFileTests
{
    [Fact]
    public async Task A_saved_workflow_resumes_in_a_new_process()
    {
        var workDir = Directory.CreateTempSubdirectory("agent-test-").FullName;
        using (var first = new AgentHost(workDir: workDir))
        {
            var workflow = (Workflow)first.Workflow;
            workflow.Start(AgentHost.Command("c1", "Echo1", ("EchoString1", "before reboot")));
            workflow.Save();
        }

        try
        {
            using var second = new AgentHost(workDir: workDir);
            var workflow = second.Workflow;
            workflow.Initialize();

            Assert.True(workflow.IsRunning);
            Assert.Equal("c1", workflow.Context.Id);
            Assert.Equal("before reboot", ((WorkflowContext)workflow.Context).EchoString1);
            // read once: the saved files are gone after loading
            Assert.False(File.Exists(Path.Combine(workDir, "WorkflowContext.json")));

            await workflow.InvokeNextActionAsync(CancellationToken.None);
            Assert.Equal(WorkflowState.Done, workflow.State);
        }
        finally
        {
            Directory.Delete(workDir, true);
        }
    }

    [Theory]
    [InlineData(false, true, false)]
    [InlineData(true, false, false)]
    // a save cut short when the process ended leaves an empty file
    [InlineData(false, false, true)]
    public async Task An_unexpected_restart_is_reported_from_WorkerState_json(bool suspended, bool reported, bool emptyFile)
    {
        var channel = new RecordingChannel();
        using var host = new AgentHost(services => services.AddSingleton<ICommunicationChannel>(channel));
        // the state the worker saved while running command c7 before the process went away
        var serializer = host.Services.GetRequiredService<IFileSerializer>();
        serializer.Save(new WorkerState { LastcontextId = "c7", Suspended = suspended }, WorkerState.PersistFileName, true);
        if (emptyFile)
        {
            File.WriteAllText(Path.Combine(host.WorkDir, WorkerState.PersistFileName), "");
        }

        var engine = host.Services.GetRequiredService<WorkerEngine>();
        await engine.StartAsync(CancellationToken.None);
        await channel.WaitForStopAsync(reported ? 5000 : 500);
        await engine.StopAsync(CancellationToken.None);

        Assert.Equal(reported, channel.StoppedTaskId == "c7");
        Assert.False(engine.ExecuteTask!.IsFaulted, engine.ExecuteTask.Exception?.ToString());
    }

    /// <summary>A management channel with no command that records the agent's stop report.</summary>
    private sealed class RecordingChannel : ICommunicationChannel
    {
        private readonly TaskCompletionSource stopped = new();

        public string? StoppedTaskId { get; private set; }

        public Task WaitForStopAsync(int milliseconds) => Task.WhenAny(stopped.Task, Task.Delay(milliseconds));

        public Task StopAgentAsync(string taskId, string reason)
        {
            StoppedTaskId = taskId;
            stopped.TrySetResult();
            return Task.CompletedTask;
        }

        public Task<Command?> GetCommandAsync(int longPollInterval = 0, CancellationToken cancellationToken = default) => Task.FromResult<Command?>(null);
        public Task StartCommandAsync(IWorkflowContext context) => Task.CompletedTask;
        public Task CompleteCommandAsync(IWorkflowContext context, IEnumerable<ActionResult> results) => Task.CompletedTask;
        public Task FailCommandAsync(IWorkflowContext context, Exception ex) => Task.CompletedTask;
        public Task<OperationState> GetCommandStateAsync(IWorkflowContext context, OperationState? except = null, int longPollInterval = 0, CancellationToken cancellationToken = default) => Task.FromResult(OperationState.Started);
        public Task ReportMessageAsync(IWorkflowContext context, string message, Severity severity = Severity.Informational) => Task.CompletedTask;
        public Task<string[]> ResolveDnsAsync(string name, Cyverex.ServiceManager.Schema.Contracts.ipAddressType type) => Task.FromResult(Array.Empty<string>());
        public Task<AgentSettings> UpdateAgentDetailsAsync(CancellationToken cancellationToken) => Task.FromResult(new AgentSettings());
    }
}
