using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Suspend
{
    /// <summary>
    /// Set or Clear action
    /// </summary>
    [Serializable]
    public enum ChangeAttributeActionEnum
    {
        /// <summary>
        /// Clear if previously changed with undo
        /// </summary>
        [EnumMember]
        Clear = 1,

        /// <summary>
        /// Change attribute
        /// </summary>
        [EnumMember]
        Set = 2,

        /// <summary>
        /// Clear, do not undo, do not store original value
        /// </summary>
        [EnumMember]
        ClearWithoutUndo = 3

    }
}
