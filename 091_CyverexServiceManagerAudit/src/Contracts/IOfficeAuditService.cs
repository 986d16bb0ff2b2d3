/*
 * Has the same method shapes as the directory audit contract, but for a tenant object: initial
 * check with optional correlation, initiator discovery into a DiscoveryResult, and a search for
 * related events.
 */
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IOfficeAuditService
    {
        Task InitialCheckAsync(GraphObject tenant, IEnumerable<GraphObject> records, bool correlate);
        Task DiscoverInitiatorsAsync(IJobActionContext context, IList<GraphObject> records, DiscoveryResult result);
        Task<IEnumerable<EventSearchResult>> GetRelatedEventsAsync(GraphObject record, DiscoveryResult result);
    }
}
