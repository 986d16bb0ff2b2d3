using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// A background request posted by a client, with the rules it ran and its results.
    /// </summary>
    [DataContract]
    public class RequestData
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public Guid? InitialRuleId { get; set; }

        [DataMember]
        public string InitialRuleName { get; set; }

        [DataMember]
        public Guid? ExecutingRuleId { get; set; }

        [DataMember]
        public string ExecutingRuleName { get; set; }

        [DataMember]
        public RequestStatusEnum Status { get; set; }

        [DataMember]
        public RequestCancelReasonEnum CancelReason { get; set; }

        [DataMember]
        public string CanceledBy { get; set; }

        [DataMember]
        public DateTime RequestedAt { get; set; }

        [DataMember]
        public DateTime? StartedAt { get; set; }

        [DataMember]
        public DateTime? CompletedAt { get; set; }

        [DataMember]
        public WebCommandResults Results { get; set; }
    }
}
