/*
 * Kinds of notifications sent to a session.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    [Serializable]
    [DataContract]
    public enum SessionNotificationEnum {
        [EnumMember] UpdateRule = 0x1,
        [EnumMember] RecalucalteQuota = 0x2,
        [EnumMember] AddAdminUnit = 0x3,
        [EnumMember] AddRule = 0x4,
        [EnumMember] UpdateRole = 0x5,
        /// <summary>
        /// Takes the next value after UpdateRole, which is 6; no member is zero, so the default
        /// value has no name.
        /// </summary>
        [EnumMember] GetPropertiesList
    }
}
