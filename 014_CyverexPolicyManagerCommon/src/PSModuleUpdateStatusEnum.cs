/*
 * Result of a PS module update; Failed is zero, so an unset value reads as Failed.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    [Serializable]
    [DataContract]
    public enum PSModuleUpdateStatusEnum {
        [EnumMember] Failed,
        [EnumMember] Success
    }
}
