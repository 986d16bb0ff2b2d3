using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Options;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.Agent.ForestRecovery.Tests;

/// <summary>
/// The shared action results of 026's contracts, as the agent's actions return them to the server.
/// </summary>
public class AgentContractsEdgeCaseTests
{
    [Fact]
    public async Task Waiting_for_a_directory_service_that_never_answers_reports_a_failure()
    {
        // one attempt, no pause: there is no directory service here, so the wait ends with the shared failure result
        using var host = new AgentHost(services => services.Configure<RestoreConfig>(o =>
        {
            o.WaitNTDSAttempts = 1;
            o.WaitNTDSTimeout = 0;
        }));
        var workflow = host.Workflow;

        workflow.Start(AgentHost.Command("c1", "WaitNTDS"));
        var result = await workflow.InvokeNextActionAsync(CancellationToken.None);

        Assert.False(Assert.IsType<SimpleActionResult>(result).Succeeded);
        Assert.Equal(ExecutionResult.failure, result.ExecutionResult);
    }
}
