using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// Values are distinct bits, so client types combine. Example: Console | Web = 0x3. NotSet is
    /// zero and contains no bit.
    /// </summary>
    [Flags]
    public enum ClientTypeEnum {
        /// <summary>
        /// Client type is not set.
        /// </summary>
        [EnumMember] NotSet = 0,
        /// <summary>
        /// Windows Command Line Interface.
        /// </summary>
        [EnumMember] Console = 0x1,
        /// <summary>
        /// Web User Interface.
        /// </summary>
        [EnumMember] Web = 0x2,
        /// <summary>
        /// Public API.
        /// </summary>
        [EnumMember] PublicApi = 0x4,
        /// <summary>
        /// Api used within product.
        /// Example: GG2 integration API.
        /// </summary>
        [EnumMember] Internal = 0x8,
    }
}
