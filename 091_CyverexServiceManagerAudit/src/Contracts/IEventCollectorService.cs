/*
 * Declares a collector for one audit log type, reported by Type, that checks a system's
 * availability and collects its events inside a job action, using the run's audit counters.
 */
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IEventCollectorService
    {
        Task<IEnumerable<CollectionResult>> CollectAsync(GraphObject system, IJobActionContext context, IAuditCounters counters);
        auditLogType Type { get; }
        Task CheckAvailabilityAsync(GraphObject system, IJobActionContext context);
    }
}
