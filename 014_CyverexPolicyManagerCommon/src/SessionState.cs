using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Each non-zero value is a distinct bit from 0x1 to 0x20. New is zero, so an unset state reads
    /// as New. The numbers are explicit, so reordering members does not change them.
    /// </summary>
    [Serializable]
    [DataContract]
    public enum SessionState
    {
        /// <summary>
        /// The state transition to "New" is caused by instantiating Session service object.
        /// </summary>
        [EnumMember]New = 0x0,
        /// <summary>
        /// Service initialization and AD connection are completed.
        /// </summary>
        [EnumMember]Initialized = 0x1,
        /// <summary>
        /// Session object ready to serve requests.
        /// </summary>
        [EnumMember]Ready = 0x2,
        /// <summary>
        /// Service is busy with request.
        /// </summary>
        [EnumMember]Busy = 0x4,
        /// <summary>
        /// Fault indicates that service is misconfigured and can not serve 
        /// requests.
        /// </summary>
        [EnumMember]Fault = 0x8,
        /// <summary>
        /// Recycled State means that service will be restarted and last
        /// session object and all states with it are no longer necessary.
        /// </summary>
        [EnumMember]Recycled = 0x10,
        /// <summary>
        /// Session is in idle state. 
        /// This state indicates, that same Session object may go to recycled state,
        /// </summary>
        [EnumMember]Idle = 0x20
    }
}
