/*
 * Declares the agent lifecycle operations of the agents module. Creating an agent or regenerating
 * its password returns the agent together with a password. CreateTryAsAgentAuthenticationAsync
 * returns the agent with a token. The remaining operations validate or authenticate agent
 * credentials, modify or delete an agent, and fetch logs either remotely or locally within
 * optional date bounds. Certificate registration is split into a begin call and a try call.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Agents.Contracts
{
    public interface IAgentManagementService
    {
        Task<(agent agent, string password)> CreateAgentAsync(agent agent);
        Task<(agent agent, string password)> RegenerateAgentPasswordAsync(string agentId);
        Task<(agent agent, string token)> CreateTryAsAgentAuthenticationAsync(string agentId);

        Task<bool> ValidateAgentAuthenticationAsync(string agentId, string password);
        Task ModifyAgentAsync(agent agent);
        Task ModifyAgentAsync(agent current, agent patched);
        Task<agent> AuthenticateAgentAsync(string agentId, string authEncoded);
        Task<bool> DeleteAgentAsync(string agentId);

        Task<LogData> RetrieveLogsAsync(string agentId, DateTime? startDate, DateTime? endDate);
        Task<LogData> GetLocalLogsAsync(string agentId, DateTime? startDate, DateTime? endDate);

        Task<(bool succeeded, string message, agent agent, string thumbprint, Guid? correlationId)> TryCertificateRegistrationAsync(agent agent, byte[] certData, string answerData, string authEncode);
        Task<(string certData, string answerData, string frontEcho)> BeginCertificateRegistrationAsync(agent agent);
    }
}
