/*
 * Serializable data contract that carries one policy task run: run and async ids, parameters and
 * command list, initiator, a schedule flag, rule and operation contexts, and a map from rule ids
 * to scope strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [Serializable, DataContract]
    public class PolicyTaskInfo
    {
        [DataMember]
        public Guid ExecutionRunId { get; set; }

        [DataMember]
        public string AsyncId { get; set; }

        [DataMember]
        public Guid ParamGuid { get; set; }

        [DataMember]
        public List<CmdLetCommand> ParamList { get; set; }

        [DataMember]
        public string Initiator { get; set; }

        [DataMember]
        public bool OnSchedule { get; set; }

        [DataMember]
        public List<ExtSetVal> Parameters { get; set; }

        [DataMember]
        public RuleExecutionContext ExecutionContext { get; set; }

        /// <summary>
        /// This context sends the initiator SID as a string through InitiatorSidSer and leaves its
        /// CorrelationId out of the contract.
        /// </summary>
        [DataMember]
        public ExecutionOperationContextInfo ExecutionOpContext { get; set; }

        /// <summary>
        /// Keyed by rule Guid, so each rule maps to at most one scope string.
        /// </summary>
        [DataMember]
        /// <summary>
        /// Rule ids associated with agent scope id
        /// </summary>
        public Dictionary<Guid, string> MapRuleToScope { get; set; }

        /// <summary>
        /// Rule, RunbookRuleId and RunGroupId are plain Guids, so an unset value serializes as
        /// Guid.Empty.
        /// </summary>
        [DataMember]
        public Guid Rule { get; set; }

        [DataMember]
        public Guid RunbookRuleId { get; set; }

        [DataMember]
        public Guid RunGroupId { get; set; }
    }
}
