/*
 * Serializable record of an IP address string, a timestamp and an object Guid, all three part of
 * the data contract.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [Serializable, DataContract]
    public class SelfServiceItemCache
    {
        [DataMember]
        public string Ip { get; set; }

        [DataMember]
        public DateTime Date { get; set; }

        [DataMember]
        public Guid ObjectId { get; set; }
    }
}
