using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    public partial class PolicyRule
    {
        /// <summary>
        /// Whether the rule's changes are replicated to the replication partners: on the replication source such a
        /// rule, and a rule that runs it, does not run on schedule (RuleManager.MainWebCommandExecutionProcessOperation).
        /// </summary>
        [DataMember]
        public bool IsChangesReplicated { get; set; }
    }
}
