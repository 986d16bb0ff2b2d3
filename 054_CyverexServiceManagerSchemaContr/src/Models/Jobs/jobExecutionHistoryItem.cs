/*
 * Record of one job run, adding job type, severity, a copy of the job config, changed object
 * records and alerts to the shared execution history fields. Each property reads and writes its
 * value through the inherited GetMember and SetMember, keyed by a string equal to the property's
 * own name. The class attributes mark it as disabled for creation and update, like the rule
 * execution record that shares its base.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    [DisableCreation(Value = true)]
    [DisabledUpdate(Value = true)]
    public class jobExecutionHistoryItem : executionHistoryItem
    {
        /// <summary>
        /// Adds no setup beyond the base constructor; unlike the job subclasses, it sets no
        /// objectType.
        /// </summary>
        public jobExecutionHistoryItem() : base()
        {
        }

        /// <summary>
        /// Job type
        /// </summary>
        [System]
        [DefaultSet]
        public jobType type
        {
            get
            {
                // Callers can pass this value to IsBackup or IsRestore to tell which kind of job
                // this run belongs to.
                return GetMember<jobType>("type");
            }
            set
            {
                SetMember(value, "type");
            }
        }
       
        /// <summary>
        /// Job severity
        /// </summary>
        [System]
        public severity severity
        {
            get
            {
                return GetMember<severity>("severity");
            }
            set
            {
                SetMember(value, "severity");
            }
        }
        /// <summary>
        /// Job config
        /// This hydration is needed when reusing or troubleshooting job instance, 
        /// when the accompanying template is not available
        /// </summary>
        [System]
        public job job
        {
            get
            {
                // Typed as the base job, so it can hold an auditJob, backupJob or restoreJob
                // config.
                return GetMember<job>("job");
            }
            set
            {
                SetMember(value, "job");
            }
        }
        /// <summary>
        /// Changed object states
        /// </summary>
        public historyRecord[] changeRecords
        {
            get
            {
                return GetMember<historyRecord[]>("changeRecords");
            }
            set
            {
                SetMember(value, "changeRecords");
            }
        }
        /// <summary>
        /// Job alerts
        /// </summary>
        public alert[] alerts
        {
            get
            {
                return GetMember<alert[]>("alerts");
            }
            set
            {
                SetMember(value, "alerts");
            }
        }
    }
}
