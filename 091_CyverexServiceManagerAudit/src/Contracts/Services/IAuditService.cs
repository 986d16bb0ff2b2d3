/*
 * Declares the system-level audit entry points keyed by system or record id: an availability
 * check, initiator discovery with counters and an expiration period inside a job action, an
 * initial check of records, a query of related events returned as an enumerator, and rediscovery
 * of one record's initiator.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts.Services
{
    public interface IAuditService
    {
        Task<bool> IsAvailableAsync(string systemId);
        Task DiscoverInitiatorsAsync(string systemId, IAuditCounters counters, System.TimeSpan expirationPeriod, IJobActionContext context);
        Task InitialCheckAsync(IEnumerable<GraphObject> records, bool correlate);
        Task<IGraphEnumerator> GetRelatedEventsAsync(string recordId, IQueryOptions QueryOptions);
        Task RediscoverInitiatorAsync(string recordId);
    }
}
