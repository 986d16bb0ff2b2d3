using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts.Services;

/// <summary>
/// Reads one machine's event log remotely and hands converted events to the consumer. Failures are
/// returned in the result's Error rather than thrown, and a run that finds collection already in
/// progress comes back marked Skipped.
/// </summary>
public interface IWindowsLogReader
{
    /// <summary>
    /// Read event logs from remote
    /// </summary>
    /// <param name="consumer">The consumer</param>
    /// <param name="context">The job action context</param>
    /// <param name="machine">The machine name</param>
    /// <param name="credential">Credentials to login</param>
    /// <param name="fromTime">Read from this time</param>
    /// <param name="lastId">Only read logs with higher id</param>
    /// <param name="logName">Log name to read</param>
    /// <param name="eventIds">Event ids to include</param>
    /// <param name="excluded">Excluded messages</param>
    /// <param name="cleanupStaleSessions">True to cleanup stale sessions</param>
    Task<CollectionResult> ReadLogsAsync(IEventConsumer consumer, IJobActionContext context, GraphObject machine, NetworkCredential credential, DateTime fromTime, ulong lastId, string logName, IEnumerable<long> eventIds, IEnumerable<string> excluded, bool cleanupStaleSessions);
}
