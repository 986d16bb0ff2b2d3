/*
 * Declares asynchronous operations on managedHost records: discovering backup hosts for a
 * domainController, creating or connecting a host by name, domain and forest, connecting an
 * alternate host with an account and password for a cloudRecoverySite, and updating a host's
 * credentials.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts;

public interface IHostDiscoveryService
{
    Task<IEnumerable<managedHost>> DiscoveryBackupHostsAsync(domainController dc);

    Task<managedHost> CreateDomainHostAsync(string hostName, string domain, string forest);

    Task<managedHost> ConnectDomainHostAsync(string hostName, string domain, string forest);

    Task<managedHost> ConnectAlternateHostAsync(string hostName, string account, string password, cloudRecoverySite site);

    Task UpdateHostCredentialsAsync(string hostId, string domain, string forest);
}
