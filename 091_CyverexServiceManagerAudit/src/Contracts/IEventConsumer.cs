/*
 * Adds to the event filter an asynchronous sink that takes batches of audit log events.
 */
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IEventConsumer : IEventFilter
    {
        Task<int> AcceptAsync(IEnumerable<auditLogEvent> events);
    }
}
