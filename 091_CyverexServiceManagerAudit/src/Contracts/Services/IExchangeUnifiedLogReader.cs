/*
 * Adds to the cloud reader a cancellable fetch of unified logs for the given record types into a
 * consumer, from an optional start time, with degree, page size and client timeout settings.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts.Services
{
    public interface IExchangeUnifiedLogReader : ICloudLogReader
    {
        public Task<int> GetLogsAsync(
            GraphObject tenant,
            IEnumerable<AuditLogRecordType> types,
            IEventConsumer consumer,
            System.DateTime? fromTime,
            int degree,
            int pageSize,
            int clienTimeout,
            CancellationToken token);
    }
}
