/*
 * Tells how a run was started. The values are implicit, so Manual is 0 and is the value an unset
 * field holds.
 */
namespace Cyverex.PolicyManager.Common
{
    using System.Runtime.Serialization;

    [DataContract(Name = "ExecutionType", Namespace = "http://Cyverex.PolicyManager"), System.Serializable]
    public enum ExecutionTypeEnum
    {

        [EnumMember]
        Manual,

        [EnumMember]
        OnSchedule,

        [EnumMember]
        ScheduledEnforcement
    }
}
