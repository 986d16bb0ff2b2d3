/*
 * Declares an asynchronous cache that links event ids to record ids per matcher, and tracks events
 * excluded either for a time span or by attempt count within a discovery run.
 */
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IAuditCorrelationCache
    {
        Task SetEventRecordAsync(string eventId, string recordId, string matcher);

        Task<bool> CheckExcludedEventAsync(GraphObject logEvent, string discoveryRunId, string matcher);
        Task<bool> SetTimedExculsionAsync(GraphObject logEvent, TimeSpan timeout, string matcher);
        Task<bool> SetCountedExculsionAsync(GraphObject logEvent, string discoveryRunId, int maxAttempts, string matcher);

        /// <summary>
        /// The unmatched-record methods form a set, get and remove trio keyed by record id, next to
        /// a check of whether an event is already assigned.
        /// </summary>
        Task SetUnmatchedRecordAsync(string recordId);
        Task<RecordMatchInfo> GetUnmatchedRecordAsync(string recordId);
        Task RemoveUnmatchedRecordAsync(string recordId);
        Task<bool> CheckEventAssignedAsync(GraphObject logEvent);
    }
}
