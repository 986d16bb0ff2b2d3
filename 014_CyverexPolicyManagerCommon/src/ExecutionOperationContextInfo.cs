/*
 * Serializable data contract that describes who started an operation, from which address, with
 * which sign-in method and role access list.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [Serializable, DataContract]
    public class ExecutionOperationContextInfo
    {
        [DataMember]
        public string InitiatorName { get; set; }

        /// <summary>
        /// This property is not a DataMember. The SID travels as a string through InitiatorSidSer
        /// and is rebuilt from that string on read.
        /// </summary>
        public System.Security.Principal.SecurityIdentifier InitiatorSid { get; set; }

        [DataMember]
        public Guid InitiatorObjectId { get; set; }

        /// <summary>
        /// Get returns the SID's string form, or null. Set parses the string, throws for a
        /// malformed SID, and turns null into a null InitiatorSid.
        /// </summary>
        [DataMember]
        public string InitiatorSidSer
        {
            get => InitiatorSid == null ? null : InitiatorSid.ToString();
            set => InitiatorSid = value == null ? null : new System.Security.Principal.SecurityIdentifier(value);
        }

        [DataMember]
        public string InitiatorIpAddress { get; set; }

        [DataMember]
        public RolesAccessList AccessList { get; set; }

        /// <summary>
        /// Excluded from the contract, so after deserialization CorrelationId is Guid.Empty.
        /// </summary>
        [IgnoreDataMember]
        public Guid CorrelationId { get; set; }

        [DataMember]
        public string SignInMethod { get; set; }
    }
}
