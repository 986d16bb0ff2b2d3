using System;

namespace Cyverex.PolicyManager.Common.Suspend
{
    /// <summary>
    /// Extended operation result
    /// </summary>
    [Serializable]
    public enum ExtSuspendOpStatusEnum
    {
        /// <summary>
        /// Error - perform retry or set Error state
        /// </summary>
        Error = 0,
        /// <summary>
        /// Success - proceed with next step
        /// </summary>
        Success = 1,
        /// <summary>
        /// Success - proceed but do not set Ok state
        /// </summary>
        Skip = 2
    }
}
