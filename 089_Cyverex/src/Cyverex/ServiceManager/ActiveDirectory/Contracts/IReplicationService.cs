/*
 * Replicates one object of a domain to the named target controllers and returns a sequence of
 * replicationResult values.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    interface IReplicationService
    {
        Task<IEnumerable<replicationResult>> ReplicateAsync(string objectId, string domainId, IEnumerable<string> targetControllers);
    }
}
