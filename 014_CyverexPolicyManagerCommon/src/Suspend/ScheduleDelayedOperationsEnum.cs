/*
 * Names the delayed steps after a suspend: moving or deleting AD and Azure objects, a custom
 * script, license removal, conversion to a shared mailbox, and litigation hold.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Suspend
{
    /// <summary>
    /// Delayed steps
    /// </summary>
    [Flags]
    public enum ScheduleDelayedOperationsEnum
    {
        /// <summary>
        /// Members take consecutive numbers from 0 to 8 rather than single bits.
        /// </summary>
        [EnumMember]
        NotSet = 0,
        [EnumMember]
        MoveADObject = 1,
        [EnumMember]
        DeleteADObject = 2,
        [EnumMember]
        CustomScript = 3,
        [EnumMember]
        MoveAzureObject = 4,
        [EnumMember]
        DeleteAzureObject = 5,
        [EnumMember]
        RemoveLicense = 6,
        [EnumMember]
        ConvertToSharedMailbox = 7,
        [EnumMember]
        PutOnLitigationHold = 8
    }
}
