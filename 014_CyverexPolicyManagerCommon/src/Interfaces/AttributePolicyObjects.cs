/*
 * Data contracts for approval and restriction options, sent over WCF under the shared
 * PolicyManager namespace. Neither class has logic or validation, and unset ints read as 0.
 */
namespace Cyverex.PolicyManager.Common.Interfaces
{
    using Cyverex.PolicyManager.Common;
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;


    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class ApprovalSettings
    {
        [DataMember]
        public bool ApprovalByOwnersRequired { get; set; }

        [DataMember]
        public string WorkItemTitle { get; set; }

        [DataMember]
        public int WorkItemExpires { get; set; }

        /// <summary>
        /// This has no initializer, so it is null on a new instance. DataContractSerializer runs no
        /// constructor, so it is also null after deserializing a message that omits it, and callers
        /// must handle null as well as an empty list.
        /// </summary>
        [DataMember]
        public List<ObjectIdentity> ExplicitApprovers { get; set; }
    }

    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class RestrictionSettings
    {
        [DataMember]
        public bool CommentRequired { get; set; }

        [DataMember]
        public bool TicketRequired { get; set; }

        [DataMember]
        public NonEligibleMemberAction NonEligibleMemberAction { get; set; }

        [DataMember]
        public int MaxMembersCount { get; set; }

        [DataMember]
        public int MaxPeriod { get; set; }

        [DataMember]
        public MembershipExpiration MembershipExpiration { get; set; }
    }
}
