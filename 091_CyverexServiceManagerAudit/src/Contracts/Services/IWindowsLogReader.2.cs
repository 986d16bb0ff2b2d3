/*
 * Reads one named Windows log from a machine with the given credentials into a consumer. The read
 * starts from a start time and a last record id, is limited to the given event ids, takes an
 * exclusion list, and can optionally clean up stale sessions.
 */
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System;

namespace Cyverex.ServiceManager.Audit.Contracts.Services
{
    public interface IWindowsLogReader
    {
        Task<CollectionResult> ReadLogsAsync(
            IEventConsumer consumer,
            IJobActionContext context,
            GraphObject machine,
            NetworkCredential credential,
            System.DateTime fromTime,
            ulong lastId,
            string logName,
            IEnumerable<long> eventIds,
            IEnumerable<string> excluded,
            bool cleanupStaleSessions);
    }
}
