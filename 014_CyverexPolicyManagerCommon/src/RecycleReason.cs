/*
 * Reason for a recycle. Values run in declaration order from NotSet (0) to RamOveruse (6), so
 * inserting a member renumbers every member after it.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    [Serializable]
    [DataContract]
    public enum RecycleReason {
        [EnumMember]NotSet,
        [EnumMember]Scheduled,
        [EnumMember]FatalError,
        [EnumMember]ManualTermination,
        [EnumMember]LongRun,
        [EnumMember]ServiceStop,
        [EnumMember]RamOveruse
    }
}
