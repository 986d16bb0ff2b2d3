using Cyverex.ServiceManager.Agents.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Agents.Contracts
{
    /// <summary>
    /// Installs, registers, authenticates and controls agents on managed hosts; host-level
    /// operations take the managedHost model, while start, version and started checks take only a
    /// host id. Implementations are asynchronous, and every member returns a Task except
    /// AgentPackagePath. When checkVersion is true, DeployAsync also compares versions and upgrades
    /// the agent. RegisterAsync and UpdateAgentAsync both take AgentInfo, so the agent id, version,
    /// password, name and host details travel together. AuthenticateAgentAsync checks an agent name
    /// and password and returns the matching agent model. RetrieveLogsAsync returns the path of the
    /// zip file holding the downloaded logs. GetAgentVersionAsync reports the version installed on
    /// a host; GetAgentInstallerVersionAsync reports the version of the installer package, so the
    /// two can be compared.
    /// </summary>
    public interface IAgentManagementService
    {
        /// <summary>
        /// Gets installation package path.
        /// </summary>
        string AgentPackagePath { get; }
        /// <summary>
        /// Deploys agent package.
        /// </summary>
        /// <param name="host">A managed host.</param>
        /// <param name="agentType">Agent type.</param>
        /// <param name="checkVersion">Perforns version check and upgrade.</param>
        /// <returns>
        /// Package deployment status.
        /// </returns>
        Task<deployStatus> DeployAsync(managedHost host, AgentTypes agentType, bool checkVersion = false);
        /// <summary>
        /// Uninstalls agent from the managed hosts.
        /// </summary>
        /// <param name="host">A managed host.</param>
        /// <param name="agentType">Agent type.</param>
        /// <returns>
        /// A task to track operation asynchronosly.
        /// </returns>
        Task UninstallAsync(managedHost host, AgentTypes agentType);
        /// <summary>
        /// Registers an agent on the remote host. 
        /// </summary>
        /// <param name="agentInfo">Agent information.</param>
        /// <returns>
        /// A task to track operation asynchronosly.
        /// </returns>
        Task RegisterAsync(AgentInfo agentInfo);
        /// <summary>
        /// Asynchornously retrieves a registered agent by its id.
        /// </summary>
        /// <param name="agentId">An agent id.</param>
        /// <returns>
        /// A <see cref="Task"/> whose <see cref="Task.Result"/> member
        /// returns an <see cref="agent"/> upon completion.
        /// </returns>
        Task<agent> GetRegisteredAgentAsync(string agentId);
        /// <summary>
        /// Authenticates the gent.
        /// </summary>
        /// <param name="agentName">Agent's name.</param>
        /// <param name="password">Agent's password</param>
        /// <returns>
        /// A task to track the operation asynchronously.
        /// </returns>
        Task<agent> AuthenticateAgentAsync(string agentName, string password);
        /// <summary>
        /// Asynchronously retrives agent log files and
        /// stores result to the specified path.
        /// </summary>
        /// <param name="host">A host model.</param>
        /// <param name="destinationPath">Path to store downloaded log fles.</param>
        /// <returns>
        /// A <see cref="Task"/> whose <see cref="Task.Result"/> member
        /// returns a <see cref="string"/> upon completion which points
        /// to the zip path which contains downloaded logs.
        /// </returns>
        Task<string> RetrieveLogsAsync(managedHost host, string destinationPath);
        /// <summary>
        /// Retrieves an agent version.
        /// </summary>
        /// <param name="hostId">An host id.</param>
        /// <returns>
        /// A task to track the operation asynchronosly.
        /// </returns>
        Task<Version> GetAgentVersionAsync(string hostId);
        /// <summary>
        /// Retrieves an agent installer version.
        /// </summary>
        /// <returns>
        /// A task to track the operation asynchronosly.
        /// </returns>
        Task<Version> GetAgentInstallerVersionAsync();
        /// <summary>
        /// Determnes if agent is started or not.
        /// </summary>
        /// <param name="hostId">A managed host id.</param>
        /// <returns>
        /// A task to track the operation asynchronosly.
        /// </returns>
        Task<bool> IsAgentStartedAsync(string hostId);
        /// <summary>
        /// Starts manages host agent.
        /// </summary>
        /// <param name="hostId">A managed host id.</param>
        /// <returns>
        /// A task to track the operation asynchronosly.
        /// </returns>
        Task StartAgentAsync(string hostId);
        /// <summary>
        /// Updates the agent.
        /// </summary>
        /// <param name="agentInfo">New agent info.</param>
        /// <returns>
        /// A task to track operation asynchronosly.
        /// </returns>
        Task UpdateAgentAsync(AgentInfo agentInfo);
    }
}
