/*
 * Trial is zero, so an unset SubscriptionType, as in FreeToolsLicenseInfo, reads as Trial.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// Type of subscription
    /// </summary>
    [Serializable]
    [DataContract]
    public enum SubscriptionTypeEnum {
        [EnumMember]Trial,
        [EnumMember]Paid,
        [EnumMember]Free
    }
}
