/*
 * Converts one native unified log event into a sequence of audit log events asynchronously.
 */
using Cyverex.ServiceManager.Audit.Contracts.Unified;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IUnifiedLogTransformer
    {
        Task<IEnumerable<auditLogEvent>> ConvertEventsAsync(UnifiedLogEvent nativeEvent);
    }
}
