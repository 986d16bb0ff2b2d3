using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.Agent.ForestRecovery.Tests;

/// <summary>
/// The workflow engine: a command name picks one action (AgentOp) or a set of them (WorkflowSet), the
/// actions run one by one, and the state moves Running → Done, or Error when an action fails.
/// </summary>
public class WorkflowTests
{
    [Fact]
    public async Task A_command_runs_its_action_and_the_workflow_is_done()
    {
        using var host = new AgentHost();
        var workflow = host.Workflow;

        workflow.Start(AgentHost.Command("c1", "Echo2", ("DitFilePath", @"C:\Restore\ntds.dit")));
        Assert.True(workflow.IsRunning);
        // the command's parameters fill the workflow context by name
        Assert.Equal(@"C:\Restore\ntds.dit", ((WorkflowContext)workflow.Context).DitFilePath);

        var results = new List<ActionResult>();
        while (workflow.HasAction())
        {
            results.Add(await workflow.InvokeNextActionAsync(CancellationToken.None));
        }

        Assert.Equal(WorkflowState.Done, workflow.State);
        var result = Assert.IsType<ActionResult<string>>(Assert.Single(results));
        Assert.Equal(nameof(WorkflowContext.EchoString2), result.Output);
        Assert.Equal(ExecutionResult.success, result.ExecutionResult);
    }

    [Theory]
    // the names 054's agent commands send: an operation, and sets that name one action
    [InlineData("BackupFull")]
    [InlineData("GetBackupMetadata")]
    [InlineData("CleanupAndUpdateDNS")]
    [InlineData("ResetDCPassword")]
    public void The_names_the_service_sends_queue_an_action(string name)
    {
        using var host = new AgentHost();
        var workflow = host.Workflow;

        workflow.Start(AgentHost.Command("c2", name));

        Assert.True(workflow.HasAction());
    }

    [Fact]
    public async Task A_set_name_that_is_also_an_op_runs_every_step_of_the_set()
    {
        var ran = new List<AgentOp>();
        using var host = new AgentHost(services =>
        {
            services.AddSingleton<AgentAction>(new RecordingAction(AgentOp.registersshpublickey, ran));
            services.AddSingleton<AgentAction>(new RecordingAction(AgentOp.sshserviceconfigure, ran));
        });
        var workflow = host.Workflow;

        workflow.Start(AgentHost.Command("c6", "registersshpublickey"));
        while (workflow.HasAction())
        {
            await workflow.InvokeNextActionAsync(CancellationToken.None);
        }

        Assert.Equal(new[] { AgentOp.registersshpublickey, AgentOp.sshserviceconfigure }, ran);
        Assert.Equal(WorkflowState.Done, workflow.State);
    }

    private sealed class RecordingAction(AgentOp op, List<AgentOp> ran) : AgentAction
    {
        public override AgentOp AgentOp => op;
        public override string Name => op.ToString();

        public override Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            ran.Add(op);
            return ActionResult.SuccessTaskResult;
        }
    }

    [Fact]
    public async Task Wrong_commands_are_refused_and_a_failing_action_faults_the_workflow()
    {
        using var host = new AgentHost();
        var workflow = host.Workflow;

        Assert.Throws<ArgumentException>(() => workflow.Start(AgentHost.Command("c3", "NoSuchCommand")));

        // the backup's database does not exist: the action fails, the workflow ends in Error
        workflow.Start(AgentHost.Command("c4", "GetBackupInfo", ("DitFilePath", Path.Combine(host.WorkDir, "missing.dit"))));
        Assert.Throws<InvalidOperationException>(() => workflow.Start(AgentHost.Command("c5", "Echo1")));

        await Assert.ThrowsAnyAsync<Exception>(() => workflow.InvokeNextActionAsync(CancellationToken.None));
        Assert.Equal(WorkflowState.Error, workflow.State);
        Assert.False(workflow.HasAction());
        Assert.False(string.IsNullOrEmpty(workflow.LastError));
    }
}
