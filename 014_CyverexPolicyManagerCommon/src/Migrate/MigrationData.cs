using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Migrate
{
    /// <summary>
    /// One migrated rule: old and new rule id and whether it went through.
    /// </summary>
    [DataContract]
    public class MigrationData
    {
        [DataMember]
        public Guid OldRuleId { get; set; }

        [DataMember]
        public Guid NewRuleId { get; set; }

        [DataMember]
        public bool Result { get; set; }

        [DataMember]
        public string ErrorDetails { get; set; }
    }
}
