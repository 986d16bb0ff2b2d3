using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Suspend
{
    /// <summary>
    /// Removes on-premised Remote mailbox.
    /// </summary>
    [Serializable]
    public enum RemoveOnPremRemoteMailboxEnum
    {
        /// <summary>
        /// Use Admin Options configuration
        /// </summary>
        [EnumMember]
        Default = 0,

        /// <summary>
        /// Yes - Remove
        /// </summary>
        [EnumMember]
        Yes = 1,

        /// <summary>
        /// No - do not remove.
        /// </summary>
        [EnumMember]
        No = 2
    }
}
