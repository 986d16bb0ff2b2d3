/*
 * Serializable audit query filter with the same limit, search, time window and who/what/where/why
 * filters as AuditQueryInfo, but with the object filter split into ObjectName and ObjectPath. It
 * adds filters for WhyTicket, a property's name with its new and old values, and operation data,
 * plus a ReportFormat string.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager
{
    [DataContract]
    public class AuditQueryInfoEx
    {
        [DataMember]
        public long Limit { get; set; }
        [DataMember]
        public string Search { get; set; }
        /// <summary>
        /// Both ends are nullable, so either side of the time window can be left open by passing
        /// null.
        /// </summary>
        [DataMember]
        public DateTime? From { get; set; }
        [DataMember]
        public DateTime? To { get; set; }
        [DataMember]
        public string Who { get; set; }
        [DataMember]
        public string What { get; set; }
        [DataMember]
        public string ClientIp { get; set; }
        [DataMember]
        public string Where { get; set; }
        [DataMember]
        public string ObjectName { get; set; }
        [DataMember]
        public string ObjectPath { get; set; }
        [DataMember]
        public string Why { get; set; }
        [DataMember]
        public string WhyTicket { get; set; }
        [DataMember]
        public string PropertyName { get; set; }
        [DataMember]
        public string PropertyNewValue { get; set; }
        [DataMember]
        public string PropertyOldValue { get; set; }
        [DataMember]
        public string OperationData { get; set; }
        [DataMember]
        public string ReportFormat { get; set; }
    }
}
