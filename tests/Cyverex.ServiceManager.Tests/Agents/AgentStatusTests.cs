using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Agents;

public class AgentStatusTests
{
    [Fact]
    public void CompoundStatus_IsOnlineOnlyForAnApprovedAgentWithARecentHeartbeat()
    {
        var fresh = new agent { registrationStatus = agentRegistrationStatus.approved, heartBeatDateTime = DateTime.UtcNow.AddSeconds(-5) };
        var stale = new agent { registrationStatus = agentRegistrationStatus.approved, heartBeatDateTime = DateTime.UtcNow.AddMinutes(-2) };
        var neverSeen = new agent { registrationStatus = agentRegistrationStatus.approved };
        var waiting = new agent { registrationStatus = agentRegistrationStatus.waitingApproval, heartBeatDateTime = DateTime.UtcNow };

        Assert.Equal(agentCompoundStatus.online, fresh.GetAgentCompoundStatus());
        Assert.Equal(agentCompoundStatus.offline, stale.GetAgentCompoundStatus());
        Assert.Equal(agentCompoundStatus.offline, neverSeen.GetAgentCompoundStatus());
        Assert.Equal(agentCompoundStatus.waitingApproval, waiting.GetAgentCompoundStatus());
        Assert.Equal(agentCompoundStatus.deploymentInProgress, new agent { registrationStatus = agentRegistrationStatus.deploymentInProgress }.GetAgentCompoundStatus());
        Assert.Equal(agentCompoundStatus.none, ((agent)null).GetAgentCompoundStatus());
    }
}
