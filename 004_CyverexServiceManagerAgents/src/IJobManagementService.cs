/*
 * Declares internal operations that each create one job for a set of managed hosts: a deployment
 * job that uses password credentials, and a log-retrieval job that takes an initiator id.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Agents
{
    interface IJobManagementService
    {
        Task<job> CreateDeploymentJobAsync(IEnumerable<managedHost> hosts, passwordCredential credentials);

        Task<job> CreateRetrieveLogsJobAsync(IEnumerable<managedHost> hosts, string initiatorId);
    }
}
