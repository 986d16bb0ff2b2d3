/*
 * Invalid is zero, so an uninitialized status, such as FreeToolsLicenseInfo.Status on a new
 * object, reads as Invalid.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// Status of subscription
    /// </summary>
    [Serializable]
    [DataContract]
    public enum SubscriptionStatusEnum {
        [EnumMember]Invalid,
        [EnumMember]Active,
        [EnumMember]Expired
    }
}
