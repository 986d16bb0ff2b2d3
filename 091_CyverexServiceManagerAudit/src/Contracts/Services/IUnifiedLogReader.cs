/*
 * Has the same shape as the Exchange unified reader but without page size or client timeout: it
 * fetches the given record types into a consumer from an optional start time.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts.Services
{
    public interface IUnifiedLogReader : ICloudLogReader
    {
        Task<int> GetLogsAsync(
            GraphObject tenant,
            IEnumerable<AuditLogRecordType> types,
            IEventConsumer consumer,
            System.DateTime? fromTime,
            int degree,
            CancellationToken token);
    }
}
