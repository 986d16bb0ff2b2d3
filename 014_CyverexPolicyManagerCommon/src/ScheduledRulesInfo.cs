using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// A scheduled rule or dynamic group and its next run time (UTC).
    /// </summary>
    [DataContract]
    public class ScheduledRulesInfo
    {
        [DataMember]
        public Guid RuleId { get; set; }

        [DataMember]
        public string Rule { get; set; }

        [DataMember]
        public bool IsDynGroup { get; set; }

        [DataMember]
        public DateTime NextRun { get; set; }
    }
}
