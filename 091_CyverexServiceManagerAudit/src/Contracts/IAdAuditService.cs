/*
 * Declares the asynchronous directory audit contract for a domain object: an initial check of
 * records with optional correlation, initiator discovery into a shared DiscoveryResult, and a
 * search for each record's related events.
 */
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IAdAuditService
    {
        Task InitialCheckAsync(GraphObject domain, IEnumerable<GraphObject> records, bool correlate);
        Task DiscoverInitiatorsAsync(IJobActionContext context, IList<GraphObject> records, DiscoveryResult result);
        Task<IEnumerable<EventSearchResult>> GetRelatedEventsAsync(GraphObject record, DiscoveryResult discoveryResult);
    }
}
