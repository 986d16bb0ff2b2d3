/*
 * String constants naming the schedule kinds. PmSchedule.ScheduleType holds one of them, and
 * NextRunTime compares against them with ordinal string equality, so case matters.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class PmScheduleType
    {
        [DataMember] public const string Undefined = "Undefined";
        [DataMember] public const string OneTime = "OneTime";

        [DataMember] public const string Monthly = "Monthly";
        [DataMember] public const string Weekly = "Weekly";
        [DataMember] public const string Daily = "Daily";
        [DataMember] public const string Hourly = "Hourly";
    }
}
