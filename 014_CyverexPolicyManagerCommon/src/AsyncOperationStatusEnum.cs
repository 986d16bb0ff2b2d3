using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// Async operation ststus
    /// </summary>
    [Serializable]
    [DataContract]
    public enum AsyncOperationStatusEnum {
        /// <summary>
        /// Operation is not completed yet, client may query again
        /// </summary>
        [EnumMember]InProgress,
        /// <summary>
        /// Operation is completed, clent may query results
        /// </summary>
        [EnumMember]Completed,
        /// <summary>
        /// Operation failed, client may query error details
        /// </summary>
        [EnumMember]Failed,
        /// <summary>
        /// Operation was not found, client may query error details
        /// </summary>
        [EnumMember]NotFound,
        [EnumMember]Pending,
    }
}
