/*
 * Describes the configuration, run record and result of job actions as graph objects whose
 * properties read and write named members through GetMember and SetMember. The abstract bases
 * actionConfig and actionResult hold the shared members, and each concrete subclass writes its own
 * "cyverex.graph.<name>" type string into objectType in its constructor. Because base constructors
 * run first, the most derived constructor's assignment is the one that stays. actionRecord
 * attaches an actionResult, produced changes and saved counters to an execution record, and its
 * attributes disable creation, update and deletion.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    /// <summary>
    /// Declares no constructor and never sets objectType itself; that value comes only from
    /// subclass constructors such as workflowActionConfig's. Each property passes its own name as
    /// the member key, so the key string must change together with the property name.
    /// </summary>
    public abstract class actionConfig : GraphObject
    {
        [System]
        public string objectType { get => GetMember<string>("objectType"); set => SetMember(value, "objectType"); }

        [DefaultSet]
        public bool critical { get => GetMember<bool>("critical"); set => SetMember(value, "critical"); }

        [DefaultSet]
        public bool continueOnError { get => GetMember<bool>("continueOnError"); set => SetMember(value, "continueOnError"); }

        [DefaultSet]
        public bool disabled { get => GetMember<bool>("disabled"); set => SetMember(value, "disabled"); }

        /// <summary>
        /// name is the only member of this class that is both in the default set and Required.
        /// </summary>
        [DefaultSet][Required]
        public string name { get => GetMember<string>("name"); set => SetMember(value, "name"); }

        [System]
        public int version { get => GetMember<int>("version"); set => SetMember(value, "version"); }

        /// <summary>
        /// The two error lists are kept under distinct keys, so setting one leaves the other
        /// untouched.
        /// </summary>
        public retriableError[] retriableErrors { get => GetMember<retriableError[]>("retriableErrors"); set => SetMember(value, "retriableErrors"); }

        public retriableError[] requestRetriableErrors { get => GetMember<retriableError[]>("requestRetriableErrors"); set => SetMember(value, "requestRetriableErrors"); }

        public bool dataProducer { get => GetMember<bool>("dataProducer"); set => SetMember(value, "dataProducer"); }
        public bool dataReceiver { get => GetMember<bool>("dataReceiver"); set => SetMember(value, "dataReceiver"); }
        public bool mandatory { get => GetMember<bool>("mandatory"); set => SetMember(value, "mandatory"); }
    }



    [Obsolete]
    public class actionMessage : GraphObject
    {
        [DefaultSet, System]
        public string message { get => GetMember<string>("message"); set => SetMember(value, "message"); }

        [DefaultSet, System]
        public DateTime creationDateTime { get => GetMember<DateTime>("creationDateTime"); set => SetMember(value, "creationDateTime"); }

        [DefaultSet, System]
        public severity severity { get => GetMember<severity>("severity"); set => SetMember(value, "severity"); }
    }

    /// <summary>
    /// All three Disable attributes carry Value = true; executionRecord itself disables only
    /// creation and update, so deletion is blocked here in addition.
    /// </summary>
    [DisableCreation(Value = true)]
    [DisabledUpdate(Value = true)]
    [DisableDeletion(Value = true)]
    public class actionRecord : executionRecord
    {
        [DefaultSet, HideColumn]
        public actionResult actionResult { get => GetMember<actionResult>("actionResult"); set => SetMember(value, "actionResult"); }

        public historyRecord[] producedChanges { get => GetMember<historyRecord[]>("producedChanges"); set => SetMember(value, "producedChanges"); }

        /// <summary>
        /// Marked Heavy and Compressed on top of System and HideColumn, unlike the
        /// performanceCounters array inherited from executionRecord, which carries no attributes
        /// and uses a different element type.
        /// </summary>
        [System, HideColumn, Heavy]
        [Compressed]
        public Statistics.performanceCounterData[] preservedPerformanceCounters { get => GetMember<Statistics.performanceCounterData[]>("preservedPerformanceCounters"); set => SetMember(value, "preservedPerformanceCounters"); }

        [DefaultSet, System]
        public int executionOrder { get => GetMember<int>("executionOrder"); set => SetMember(value, "executionOrder"); }
    }

    /// <summary>
    /// objectType here is tagged Computed as well as System, whereas actionConfig's objectType is
    /// System only; concrete results still assign it in their constructors.
    /// </summary>
    public abstract class actionResult : GraphObject
    {
        [System, Computed]
        public string objectType { get => GetMember<string>("objectType"); set => SetMember(value, "objectType"); }

        [DefaultSet, System]
        public string name { get => GetMember<string>("name"); set => SetMember(value, "name"); }

        [DefaultSet, System, DisplayName("Identifier")]
        public string id { get => GetMember<string>("id"); set => SetMember(value, "id"); }

        [DefaultSet, System]
        public executionResult executionResult { get => GetMember<executionResult>("executionResult"); set => SetMember(value, "executionResult"); }

        [System]
        public executionError[] errors { get => GetMember<executionError[]>("errors"); set => SetMember(value, "errors"); }

        [System, DisplayName("Action Statistics")]
        public statsCounter[] stats { get => GetMember<statsCounter[]>("stats"); set => SetMember(value, "stats"); }

        [System]
        public bool idleRun { get => GetMember<bool>("idleRun"); set => SetMember(value, "idleRun"); }

        [System]
        public bool ruleExecutionAborted { get => GetMember<bool>("ruleExecutionAborted"); set => SetMember(value, "ruleExecutionAborted"); }

    }

    public class commonActionResult : actionResult
    {
        public commonActionResult() : base()
        {
            this.objectType = "cyverex.graph.commonActionResult";
        }
    }


    public class agentDeploymentActionConfig : workflowActionConfig
    { 
        /// <summary>
        /// Runs workflowActionConfig's constructor first, which writes
        /// "cyverex.graph.workflowActionConfig", then overwrites it, so a new instance ends with
        /// "cyverex.graph.agentDeploymentActionConfig".
        /// </summary>
        public agentDeploymentActionConfig() : base()
        {
            this.objectType = "cyverex.graph.agentDeploymentActionConfig";
        }

        [Required]
        public softLink managedHost { get => GetMember<softLink>("managedHost"); set => SetMember(value, "managedHost"); }

        [Required]
        public bool forceInstallation { get => GetMember<bool>("forceInstallation"); set => SetMember(value, "forceInstallation"); }
    }


    /// <summary>
    /// Concrete, so it can be created directly with its own type string as well as serving as the
    /// base of the agent deployment and log retrieval configs.
    /// </summary>
    public class workflowActionConfig : actionConfig
    {
        public workflowActionConfig() : base()
        {
            this.objectType = "cyverex.graph.workflowActionConfig";
        }

        [System]
        public string workflowId { get => GetMember<string>("workflowId"); set => SetMember(value, "workflowId"); }

        public Models.softLink actionTarget { get => GetMember<Models.softLink>("actionTarget"); set => SetMember(value, "actionTarget"); }

        [System]
        public Models.Jobs.Backup.recoveryStage recoveryStage { get => GetMember<Models.Jobs.Backup.recoveryStage>("recoveryStage"); set => SetMember(value, "recoveryStage"); }
    }

    public class retrieveLogsActionConfig : workflowActionConfig
    {
        public retrieveLogsActionConfig() : base()
        {
            this.objectType = "cyverex.graph.retrieveLogsActionConfig";
        }

        /// <summary>
        /// Uses the same member key, managedHost, and the same Required tag as
        /// agentDeploymentActionConfig; the two classes are siblings, so neither inherits it from
        /// the other.
        /// </summary>
        [Required]
        public softLink managedHost { get => GetMember<softLink>("managedHost"); set => SetMember(value, "managedHost"); }

        public string initiatorId { get => GetMember<string>("initiatorId"); set => SetMember(value, "initiatorId"); }
    }

    public class retrieveLogsActionResult : actionResult
    { 
        public retrieveLogsActionResult() : base()
        { 
            this.objectType = "cyverex.graph.retrieveLogsActionResult";
        }

        public string filePath { get => this.GetMember<string>("filePath"); set => this.SetMember(value, "filePath"); }
    }
}
