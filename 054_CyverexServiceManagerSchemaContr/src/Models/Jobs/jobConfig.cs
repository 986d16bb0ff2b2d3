using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    /// <summary>
    /// Template for a job. Each run produces an executionHistoryItem linked back through templateId
    /// and lastInstanceId.
    /// </summary>
    public abstract class jobConfig : directoryObject
    {
        /// <summary>
        /// Actions to be executed sequentially
        /// </summary>
        [Required]
        [DisplayName("Job parameters")]
        public actionConfig[] actions
        {
            // Executed in array order, one after another; a required field, so a job cannot be
            // saved without it.
            get
            {
                return GetMember<actionConfig[]>("actions");
            }
            set
            {
                SetMember(value, "actions");
            }
        }
        /// <summary>
        /// Job schedule
        /// </summary>
        public schedule schedule
        {
            get
            {
                return GetMember<schedule>("schedule");
            }
            set
            {
                SetMember(value, "schedule");
            }
        }
        /// <summary>
        /// Is this job allowed to start a run instance while another run instance is still working 
        /// </summary>
        public bool concurrentRunsAllowed
        {
            // When false, a new run cannot start while an earlier run of this template is still
            // executing.
            get
            {
                return GetMember<bool>("concurrentRunsAllowed");
            }
            set
            {
                SetMember(value, "concurrentRunsAllowed");
            }
        }
        /// <summary>
        /// Last execution state
        /// </summary>
        [DefaultSet]
        [System]
        public executionState executionState
        {
            get
            {
                return GetMember<executionState>("executionState");
            }
            set
            {
                SetMember(value, "executionState");
            }
        }
        /// <summary>
        /// Time of the last time the job was run
        /// </summary>
        [DefaultSet]
        [System]
        public DateTime? lastRunDateTime
        {
            // Read as nullable DateTime, so a job that never ran returns null here. The same
            // applies to the next two timestamps.
            get
            {
                return GetMember<DateTime?>("lastRunDateTime");
            }
            set
            {
                SetMember(value, "lastRunDateTime");
            }
        }
        /// <summary>
        /// Time of the last successful completion
        /// </summary>
        [DefaultSet]
        [System]
        public DateTime? lastCompletionDateTime
        {
            // Only successful completions update this, so it can be older than lastRunDateTime.
            get
            {
                return GetMember<DateTime?>("lastCompletionDateTime");
            }
            set
            {
                SetMember(value, "lastCompletionDateTime");
            }
        }
        /// <summary>
        /// Next scheduled run time only if it is defined
        /// </summary>
        [DefaultSet]
        [Computed]
        public DateTime? nextRunDateTime
        {
            // Computed from schedule; a job without a schedule has no next run.
            get
            {
                return GetMember<DateTime?>("nextRunDateTime");
            }
            set
            {
                SetMember(value, "nextRunDateTime");
            }
        }
        /// <summary>
        /// Last execution result
        /// </summary>
        [DefaultSet]
        [System]
        public executionResult lastExecutionResult
        {
            get
            {
                return GetMember<executionResult>("lastExecutionResult");
            }
            set
            {
                SetMember(value, "lastExecutionResult");
            }
        }
        /// <summary>
        /// Brief info about the last instance
        /// </summary>
        [DefaultSet]
        [Computed]
        [DisplayName("Last execution stats")]
        public string lastRunStats
        {
            get
            {
                return GetMember<string>("lastRunStats");
            }
            set
            {
                SetMember(value, "lastRunStats");
            }
        }
        /// <summary>
        /// Top level errors from the last job instance
        /// </summary>
        [Computed]
        [System]
        public executionError[] lastRunErrors
        {
            // Only top-level errors of the last instance, not the errors of every action.
            get
            {
                return GetMember<executionError[]>("lastRunErrors");
            }
            set
            {
                SetMember(value, "lastRunErrors");
            }
        }
        /// <summary>
        /// The most recent action message info
        /// </summary>
        [DefaultSet]
        [Computed]
        [DisplayName("Action message")]
        public string currentActionMessage
        {
            get
            {
                return GetMember<string>("currentActionMessage");
            }
            set
            {
                SetMember(value, "currentActionMessage");
            }
        }
        /// <summary>
        /// The unique identifier that connect this template to the run instances
        /// </summary>
        [System]
        public string templateId
        {
            // Shared key between this template and all of its run instances.
            get
            {
                return GetMember<string>("templateId");
            }
            set
            {
                SetMember(value, "templateId");
            }
        }
        /// <summary>
        /// Last job instance id
        /// </summary>
        [System]
        public string lastInstanceId
        {
            get
            {
                return GetMember<string>("lastInstanceId");
            }
            set
            {
                SetMember(value, "lastInstanceId");
            }
        }
        /// <summary>
        /// Should the instances associated with the run be deleted after completion?
        /// </summary>
        [DefaultSet]
        public bool deleteOnCompletion
        {
            // When true, run instances are removed after they finish, so lastInstance may refer to
            // a deleted record.
            get
            {
                return GetMember<bool>("deleteOnCompletion");
            }
            set
            {
                SetMember(value, "deleteOnCompletion");
            }
        }
        /// <summary>
        /// Priority when there are concurrent jobs
        /// </summary>
        [DefaultSet]
        public jobPriority priority
        {
            get
            {
                return GetMember<jobPriority>("priority");
            }
            set
            {
                SetMember(value, "priority");
            }
        }
        /// <summary>
        /// Are idle run instances tracked?
        /// </summary>
        [DefaultSet]
        public bool trackIdleRunHistory
        {
            get
            {
                return GetMember<bool>("trackIdleRunHistory");
            }
            set
            {
                SetMember(value, "trackIdleRunHistory");
            }
        }
        /// <summary>
        /// Last job instance
        /// </summary>
        [System]
        public executionHistoryItem lastInstance
        {
            // Embedded copy of the last run record, kept next to lastInstanceId.
            get
            {
                return GetMember<executionHistoryItem>("lastInstance");
            }
            set
            {
                SetMember(value, "lastInstance");
            }
        }
    }
}
