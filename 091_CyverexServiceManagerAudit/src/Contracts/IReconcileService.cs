/*
 * Declares reconcile support per system and log type: an optional reconcile time computed from an
 * enabled flag, window and period, an update of the last time, and tracking of which events are
 * already saved.
 */
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IReconcileService
    {
        Task<DateTime?> GetReconcileTimeAsync(string systemId, auditLogType logType, bool reconcileEnabled, int window, int period);
        Task UpdateLastTimeAsync(string systemId, auditLogType logType);
        IEnumerable<auditLogEvent> FilterSaved(IEnumerable<auditLogEvent> events);
        void SetSaved(IEnumerable<auditLogEvent> events);
        bool IsSaved(string sourceId, int recordType, string nativeEventId);
    }
}
