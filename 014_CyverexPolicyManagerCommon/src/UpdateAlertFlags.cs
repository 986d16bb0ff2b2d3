/*
 * Alert bits for product updates, held in a long.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    [Serializable]
    [DataContract]
    [Flags]
    public enum UpdateAlertFlags : long {
        [EnumMember]None = 0,
        /// <summary>
        /// Each base member shifts 1 left by its bit index, from 0 to 4.
        /// </summary>
        [EnumMember]NewVersion = 1 << 0,
        [EnumMember]Scheduled = 1 << 1,
        [EnumMember]Updated = 1 << 2,
        [EnumMember]Failed = 1 << 3,
        [EnumMember]NewVersionDelaydNotification = 1 << 4,
        /// <summary>
        /// Default sets bits 0 to 3, giving 15; DefaultWithDelayedNotification adds bit 4, giving
        /// 31.
        /// </summary>
        [EnumMember]Default = NewVersion | Scheduled | Updated | Failed,
        [EnumMember]DefaultWithDelayedNotification = NewVersion | Scheduled | Updated | Failed | NewVersionDelaydNotification
    }
}
