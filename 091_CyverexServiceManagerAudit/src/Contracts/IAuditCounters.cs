/*
 * Declares per-run audit counters: an idle-run flag, a stats snapshot, the record types in scope,
 * and asynchronous reports of event, updated-record and processed-record counts.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IAuditCounters
    {
        bool IsIdleRun { get; }
        statsCounter[] GetStats();
        void SetRecordTypes(params AuditLogRecordType[] recordTypes);
        Task ReportEventsAsync(int eventType, int count);
        Task ReportUpdatedRecordsAsync(int totalCount);
        Task ReportProcessedRecordsAsync(int count);
    }
}
