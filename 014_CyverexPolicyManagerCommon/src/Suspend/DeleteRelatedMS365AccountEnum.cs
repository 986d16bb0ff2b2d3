using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Suspend
{
    /// <summary>
    /// Controls delete of M365 Microsoft Online Account and Microsoft Exchange Online Remote Mailbox
    /// </summary>
    [Serializable]
    public enum DeleteRelatedMS365AccountEnum
    {
        /// <summary>
        /// Use configuration or command-query
        /// </summary>
        [EnumMember]
        None = 1,
        /// <summary>
        /// Delete with Recycle-Bin
        /// </summary>
        [EnumMember]
        Delete = 2,
        /// <summary>
        /// Delete without Recycle-Bin
        /// </summary>
        [EnumMember]
        DeletePermenantly = 4
    }
}
