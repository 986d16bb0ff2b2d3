/*
 * Progress of a high-availability operation: NotStarted (0), InProgress (1), Completed (2); zero
 * is the default.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Replication
{
    [Serializable]
    [DataContract]
    public enum HAOperationStatusEnum
    {
        [EnumMember]
        NotStarted = 0,
        [EnumMember]
        InProgress = 1,
        [EnumMember]
        Completed = 2
    }
}
