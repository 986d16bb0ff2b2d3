/*
 * Progress of a high-availability task, with the same 0 to 2 values as HAOperationStatusEnum but
 * the middle member spelled Inprogress.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Replication
{
    [Serializable]
    [DataContract]
    public enum HATaskStatusEnum
    {
        [EnumMember]
        NotStarted = 0,
        [EnumMember]
        Inprogress = 1,
        [EnumMember]
        Completed = 2
    }
}
