using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// Successful is zero, so an unset value means only successful logons are logged.
    /// </summary>
    [Serializable]
    [DataContract]
    public enum LogApiLogonEventType {
        /// <summary>
        /// Only successful logon events logged.
        /// </summary>
        [EnumMember]Successful,

        /// <summary>
        /// All logon events logged.
        /// </summary>
        [EnumMember]All,
        /// <summary>
        /// No logon events logged.
        /// </summary>
        [EnumMember]None
    }
}
