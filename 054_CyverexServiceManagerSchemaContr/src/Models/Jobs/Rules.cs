using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Microsoft.OData.Edm;
using System;
using System.Diagnostics.CodeAnalysis;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;


// ReSharper disable InconsistentNaming

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    /// <summary>
    /// Describes one error type that may be retried, with a retry count and the delay between
    /// retries.
    /// </summary>
    public class retriableError : GraphObject
    {
        public string description
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }

        public string type
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }

        public string message
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }

        public string code
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }

        public int retryCount
        {
            get
            {
                return this.GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }

        /// <summary>
        /// The unit of this delay is not stated in this contract.
        /// </summary>
        public int retryDelay
        {
            get
            {
                return this.GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }

        /// <summary>
        /// Single-line summary for logs, e.g. "Timeout Code:408 Type:Http Count: 3 Delay: 30".
        /// </summary>
        public override string ToString()
        {
            return $"{this.message} Code:{this.code} Type:{this.type} Count: {this.retryCount} Delay: {this.retryDelay}";
        }
    }

    /// <summary>
    /// Defines the logic execution rule
    /// </summary>
    public abstract class rule : templateDirectoryObject
    {
        /// <summary>
        /// Abstract base shared by jobs; holds the actions and the execution state kept by the
        /// engine.
        /// </summary>
        public rule()
        {
        }

        /// <summary>
        ///     The actions defined by this job
        /// </summary>
        [Required]
        [DisplayName("Job parameters")]
        public actionConfig[] actions
        {
            // Required: a rule with no action list fails validation.
            get
            {
                return this.GetMember<actionConfig[]>();
            }

            set
            {
                SetMember(value);
            }
        }

        /// <summary>
        ///     Indicates is the job can be run from multiple threads - NOT USED at the moment
        /// </summary>
        public bool concurrentRunsAllowed
        {
            // The doc comment says this flag is not used at the moment.
            get
            {
                return this.GetMember<bool>();
            }

            set
            {
                SetMember(value);
            }
        }

        /// <summary>
        /// Id of the master job this job serves; empty for a job that runs on its own
        /// </summary>
        public string masterJobId
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }

        /// <summary>
        /// Job execution state
        /// </summary>
        [DefaultSet]
        [System]
        public executionState executionState
        {
            get
            {
                return this.GetMember<executionState>();
            }

            set
            {
                SetMember(value);
            }
        }

        [DefaultSet()]
        [System()]
        public DateTime? lastRunDateTime
        {
            get
            {
                return this.GetMember<DateTime?>();
            }

            set
            {
                SetMember(value);
            }
        }

        /// <summary>
        /// Contains the completion date of the last run of the job
        /// </summary>
        [DefaultSet()]
        [System()]
        public DateTime? lastCompletionDateTime
        {
            get
            {
                return this.GetMember<DateTime?>();
            }

            set
            {
                SetMember(value);
            }
        }

        /// <summary>
        /// Indicates the result of the last job execution
        /// </summary>
        [DefaultSet()]
        [System()]
        public executionResult lastExecutionResult
        {
            get
            {
                return this.GetMember<executionResult>();
            }

            set
            {
                SetMember(value);
            }
        }

        /// <summary>
        /// Contains the human-readable stats when the job is completed
        /// </summary>
        [Computed()]
        [DefaultSet()]
        [DisplayName("Last execution stats")]
        public string lastRunStats
        {
            // Computed fields are produced by the service, so a value set here may be replaced.
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }

        /// <summary>
        /// Last execution errors
        /// </summary>
        [Computed()]
        [System()]
        public executionError[] lastRunErrors
        {
            get
            {
                return this.GetMember<executionError[]>();
            }

            set
            {
                SetMember(value);
            }
        }

        /// <summary>
        /// The report about the current action
        /// </summary>
        [Computed()]
        [DefaultSet()]
        [DisplayName("Action message")]
        public string currentActionMessage
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }

        /// <summary>
        /// Indicates if the job should be removed after completion
        /// </summary>
        [DefaultSet()]
        public bool deleteOnCompletion
        {
            get
            {
                return this.GetMember<bool>();
            }

            set
            {
                SetMember(value);
            }
        }

        /// <summary>
        /// Execution priority for sequential job execution.
        /// </summary>
        [DefaultSet()]
        public rulePriority priority
        {
            // Only matters when jobs run one after another.
            get
            {
                return this.GetMember<rulePriority>();
            }

            set
            {
                SetMember(value);
            }
        }

        [DefaultSet()]
        public bool trackIdleRunHistory
        {
            // When set, runs that had nothing to do are still kept in the history.
            get
            {
                return this.GetMember<bool>();
            }

            set
            {
                SetMember(value);
            }
        }

        /// <summary>
        /// Reference to the last run instance of the job. Maintained automatically by the execution engine. Do not use.
        /// </summary>
        [System()]
        public executionRecord lastInstance
        {
            // The engine keeps lastInstance and lastInstanceId in step; changing only one leaves
            // them out of sync.
            get
            {
                return this.GetMember<executionRecord>();
            }

            set
            {
                SetMember(value);
            }
        }

        /// <summary>
        /// The ID of the last instance of the job. Maintained automatically by the execution engine. Do not use.
        /// </summary>
        [System()]
        public string lastInstanceId
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }

        [System()]
        [Computed()]
        [Heavy()]
        [HideColumn()]
        public executionResultStats executionStatsSummary
        {
            // Heavy and hidden by default, so it is not loaded with normal reads.
            get
            {
                return this.GetMember<executionResultStats>();
            }

            set
            {
                SetMember(value);
            }
        }

        [System()]
        [Compressed()]
        [Heavy()]
        [HideColumn()]
        public executionResultStatsElement[] executionStats
        {
            // Stored compressed; may hold many elements.
            get
            {
                return this.GetMember<executionResultStatsElement[]>();
            }

            set
            {
                SetMember(value);
            }
        }
    }

    /// <summary>
    /// Describes the execution record for generic rule execution
    /// </summary>
    [DisableCreation(Value = true)]
    [DisabledUpdate(Value = true)]
    public class ruleExecutionRecord : executionRecord
    {
        /// <summary>
        /// Contains the actions of the execution
        /// </summary>
        public actionResult[] actionResults
        {
            // One result per action that ran in this execution.
            get
            {
                return this.GetMember<actionResult[]>();
            }

            set
            {
                SetMember(value);
            }
        }
    }

    /// <summary>
    /// Stores action parameters overrides for the job
    /// </summary>
    public class ruleParameters : GraphObject
    {
    }

    /// <summary>
    /// Runtime root
    /// </summary>
    [DisableDeletion(Value = true)]
    public class runtimeRoot : directoryObject
    {
        /// <summary>
        /// Plain auto-property rather than GetMember/SetMember, so it is not stored in the member
        /// store like the other properties.
        /// </summary>
        public jobRecord[] jobs
        {
            get; set;
        }
    }
}
