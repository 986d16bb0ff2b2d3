/*
 * Declares the asynchronous contract through which an agent, identified by its id and calling IP
 * address, fetches a forestAgentCommand, starts, queries, stops and completes a task, reports
 * severity-tagged messages and updates its heartbeat.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts;

public interface IAgentClientService
{
    Task<forestAgentCommand> GetCommandAsync(string agentId, string ipAddress);
    /// <summary>
    /// The updateHeartBeat flag lets a state query also touch the heartbeat, which
    /// UpdateHeartBeatTimeAsync otherwise does on its own.
    /// </summary>
    Task<taskExecutionState> GetCommandStateAsync(string agentId, string taskId, string ipAddress, bool updateHeartBeat);
    Task<taskExecutionState> StartCommandAsync(string agentId, string taskId, string ipAddress);
    Task CompleteCommandAsync(string agentId, forestAgentCommandResult result, string ipAddress);
    Task UpdateHeartBeatTimeAsync(string agentId, string ipAddress);
    Task ReportMessageAsync(string agentId, string taskId, string message, severity severity, string ipAddress);
    /// <summary>
    /// Unlike the other members, taskId comes before agentId here, so positional callers must keep
    /// this order.
    /// </summary>
    Task StopCommandAsync(string taskId, string agentId, string ipAddress, string reason, bool initiatedByagent);
}
