using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    /// <summary>
    /// Abstract base shared by job and alert rule run records; neither can be created or updated
    /// through the API.
    /// </summary>
    [DisableCreation(Value = true)]
    [DisabledUpdate(Value = true)]
    public abstract class executionHistoryItem : directoryObject
    {
        /// <summary>
        /// Job start time
        /// </summary>
        [System]
        [DefaultSet]
        public DateTime? startedDateTime
        {
            // Unlike actionHistoryItem, these times are read as DateTime?, so an unset value comes
            // back as null.
            get
            {
                return GetMember<DateTime?>("startedDateTime");
            }
            set
            {
                SetMember(value, "startedDateTime");
            }
        }
        /// <summary>
        /// Job end time
        /// </summary>
        [System]
        [DefaultSet]
        public DateTime? stoppedDateTime
        {
            get
            {
                return GetMember<DateTime?>("stoppedDateTime");
            }
            set
            {
                SetMember(value, "stoppedDateTime");
            }
        }
        /// <summary>
        /// Run duration
        /// </summary>
        [System]
        [DefaultSet]
        [Computed]
        public TimeSpan duration
        {
            // Computed from the start and stop times; it is stored, not recalculated on read, so
            // it can lag if either time is changed directly.
            get
            {
                return GetMember<TimeSpan>("duration");
            }
            set
            {
                SetMember(value, "duration");
            }
        }
        /// <summary>
        /// Execution state of the job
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
        /// Resulting state of the job
        /// </summary>
        [DefaultSet]
        [System]
        public executionResult executionResult
        {
            get
            {
                return GetMember<executionResult>("executionResult");
            }
            set
            {
                SetMember(value, "executionResult");
            }
        }
        /// <summary>
        /// List of action results 
        /// </summary>
        public actionResult[] actionResults
        {
            // Per-action outcomes; actions holds the fuller history items for the same run.
            get
            {
                return GetMember<actionResult[]>("actionResults");
            }
            set
            {
                SetMember(value, "actionResults");
            }
        }
        /// <summary>
        /// Brief info about the instance
        /// </summary>
        [DisplayName("Execution Stats")]
        [DefaultSet]
        [Computed]
        public string statsText
        {
            get
            {
                return GetMember<string>("statsText");
            }
            set
            {
                SetMember(value, "statsText");
            }
        }
        /// <summary>
        /// Collection of actions that were performed
        /// </summary>
        public actionHistoryItem[] actions
        {
            get
            {
                return GetMember<actionHistoryItem[]>("actions");
            }
            set
            {
                SetMember(value, "actions");
            }
        }
        /// <summary>
        /// The mode the job was started in    
        /// </summary>
        [System]
        public jobRunMode runMode
        {
            get
            {
                return GetMember<jobRunMode>("runMode");
            }
            set
            {
                SetMember(value, "runMode");
            }
        }
        /// <summary>
        /// Was this a job without real actions
        /// </summary>
        [System]
        public bool idleRun
        {
            // True when the run performed no real actions. Whether such runs are kept in history
            // depends on trackIdleRunHistory on the job.
            get
            {
                return GetMember<bool>("idleRun");
            }
            set
            {
                SetMember(value, "idleRun");
            }
        }
        /// <summary>
        /// Messages from all the actions within the job
        /// </summary>
        [Computed]
        [System]
        public actionMessage[] messages
        {
            // Computed by gathering the messages of every action in the run; editing this array
            // does not change the actions.
            get
            {
                return GetMember<actionMessage[]>("messages");
            }
            set
            {
                SetMember(value, "messages");
            }
        }
        /// <summary>
        /// Errors from all the actions within the job
        /// </summary>
        [Computed]
        [System]
        public executionError[] errors
        {
            // Computed by gathering the errors of every action in the run, in the same way as
            // messages.
            get
            {
                return GetMember<executionError[]>("errors");
            }
            set
            {
                SetMember(value, "errors");
            }
        }
        /// <summary>
        /// The run count of the job in this instance
        /// </summary>
        [System]
        public int executionCount
        {
            get
            {
                return GetMember<int>("executionCount");
            }
            set
            {
                SetMember(value, "executionCount");
            }
        }
        /// <summary>
        /// The parent of the instance's id or template id
        /// </summary>
        [System]
        public string parentId
        {
            // For a run instance this points to its job template, matching templateId on the job.
            get
            {
                return GetMember<string>("parentId");
            }
            set
            {
                SetMember(value, "parentId");
            }
        }
    }
}
