using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// One task of the service's run queue, running or pending: the rule it ran for, the rule running now and who started it.
    /// </summary>
    [DataContract]
    public class QueueInfo
    {
        [DataMember]
        public Guid TaskExecId { get; set; }

        [DataMember]
        public DateTime CreatedAt { get; set; }

        [DataMember]
        public string Initiator { get; set; }

        [DataMember]
        public bool IsPending { get; set; }

        [DataMember]
        public bool IsDynGroup { get; set; }

        [DataMember]
        public Guid ParentRuleId { get; set; }

        [DataMember]
        public string ParentRule { get; set; }

        [DataMember]
        public Guid CurrentRuleId { get; set; }

        [DataMember]
        public string CurrentRule { get; set; }

        [DataMember]
        public Guid SessionId { get; set; }

        [DataMember]
        public int Errors { get; set; }
    }
}
