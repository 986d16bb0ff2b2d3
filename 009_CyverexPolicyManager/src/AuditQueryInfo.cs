/*
 * Serializable set of audit query filters: a row limit, free-text search, a From/To time window
 * whose ends may be null, and text filters on who, what, client IP, where, object and why.
 */
namespace Cyverex.PolicyManager
{
    using System.Runtime.Serialization;
    using System;

    [DataContract]
    public class AuditQueryInfo
	{
		[DataMember]
		public long Limit { get; set; }
		[DataMember]
		public string Search { get; set; }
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
		public string Object { get; set; }
		[DataMember]
		public string Why { get; set; }
    }
}
