using Cyverex.ServiceManager.Agents.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Agents.Contracts
{
    /// <summary>
    /// Discovers, creates, updates, matches and deletes managed hosts. GetHostInfoAsync can query a
    /// host by name with a domain account and password, or from an existing managedHost model.
    /// UpdateHostAsync has two overloads: one refreshes a managedHost and returns its
    /// ManagedHostInfo, the other applies AgentInfo to the host with the given id. DeleteHostAsync
    /// also removes the host's backups when removeBackups is true. FindHostsAsync searches by name
    /// using a passwordCredential and may return several hosts. MatchHostAsync returns the
    /// managedHost that corresponds to the one passed in. CreateManagedHostAsync returns the stored
    /// host model rather than the argument.
    /// </summary>
    public interface IHostManagementService
    {
        /// <summary>
        /// Retrieves host information.
        /// </summary>
        /// <param name="hostName">A managed host name.</param>
        /// <param name="account">Domain account.</param>
        /// <param name="password">Account password.</param>
        /// <returns>
        /// A task to track operation asynchronously.
        /// </returns>
        Task<ManagedHostInfo> GetHostInfoAsync(string hostName, string account, string password);
        /// <summary>
        /// Retrieves host information.
        /// </summary>
        /// <param name="host">A managed host.</param>
        /// <returns>
        /// A task to track operation asynchronously.
        /// </returns>
        Task<ManagedHostInfo> GetHostInfoAsync(managedHost host);
        /// <summary>
        /// Creates manges host.
        /// </summary>
        /// <param name="host">A managed host</param>
        /// <returns>
        /// A task to track operation asynchronously.
        /// </returns>
        Task<managedHost> CreateManagedHostAsync(managedHost host);
        /// <summary>
        /// Deletes managed host
        /// </summary>
        /// <param name="host">A managed host.</param>
        /// <param name="removeBackups">Deletes also backups.</param>
        /// <returns>
        /// A task to track operation asynchronously.
        /// </returns>
        Task DeleteHostAsync(managedHost host, bool removeBackups);
        /// <summary>
        /// Retrieves information about specifid host.
        /// </summary>
        /// <param name="host">A managed host to update.</param>
        /// <returns>
        /// A task to track operation asynchronously.
        /// </returns>
        Task<ManagedHostInfo> UpdateHostAsync(managedHost host);
        /// <summary>
        /// Modifies manages host.
        /// </summary>
        /// <param name="hostId">A managed host id.</param>
        /// <param name="agentInfo">Updated information.</param>
        /// <returns>
        /// A task to track operation asynchronously.
        /// </returns>
        Task UpdateHostAsync(string hostId, AgentInfo agentInfo);
        /// <summary>
        /// Asynchronously Finds hosts.
        /// </summary>
        /// <param name="name">Host name.</param>
        /// <param name="credential">Login information.</param>
        /// <returns>
        /// A <see cref="Task"/> whose <see cref="Task.Result"/> member
        /// returns a <see cref="IEnumerable{managedHost}"/> upon completion.
        /// </returns>
        Task<IEnumerable<managedHost>> FindHostsAsync(string name, passwordCredential credential);
        /// <summary>
        /// Matches a host.
        /// </summary>
        /// <param name="host">A managed host.</param>
        /// <returns>
        /// A <see cref="Task"/> whose <see cref="Task.Result"/> member
        /// returns a <see cref="managedHost"/> upon completion.
        /// </returns>
        Task<managedHost> MatchHostAsync(managedHost host);
    }
}
