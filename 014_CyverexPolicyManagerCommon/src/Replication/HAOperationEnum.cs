/*
 * Names the replication operations. The role operations are numbered 0 to 2, and the special ones
 * start at 100.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Replication
{
    [Serializable]
    [DataContract]
    public enum HAOperationEnum
    {
        [EnumMember]
        AddPublisher = 0,
        [EnumMember]
        AddSubscriber = 1,
        [EnumMember]
        PromoteSubscriber = 2,

        [EnumMember]
        //Special operation for replication migration RunAfterMigration
        RunMigrationRule = 100,

        /// <summary>
        /// This value and the next lack EnumMember, so DataContractSerializer will not serialize
        /// them.
        /// </summary>
        SwitchToPublisher = 101,

        SwitchToSubscriber = 102
    }
}
