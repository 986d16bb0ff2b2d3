/*
 * Singleton root that gathers ten history collections: change records, job execution history,
 * audit log events, checkpoints, partitions, creation, action and restore history, reports and
 * execution messages. All are auto-properties with backing fields, not members of the GetMember
 * and SetMember store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.History
{
    public class historyRoot : singletonEntity
    {
        public historyRecord[] changeRecords { get; set; }

        public jobRecord[] executionHistory { get; set; }

        public auditLogEvent[] auditLog { get; set; }

        public checkpoint[] checkpoints { get; set; }

        public partition[] partitions { get; set; }

        public creationHistoryItem[] creationHistory { get; set; }

        public actionRecord[] actionHistory { get; set; }

        public restoreHistoryItem[] restoreHistory { get; set; }

        public report[] reports { get; set; }

        public executionMessage[] messages { get; set; }
    }
}
