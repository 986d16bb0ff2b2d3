using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Execution state of the service as sent to the console: running, stopped or terminated, and the rule running now.
    /// </summary>
    [DataContract]
    public class ServiceExecutionStatusInfo
    {
        [DataMember]
        public ServiceExecutionStatusEnum Status { get; set; }

        [DataMember]
        public Guid ExecutingRule { get; set; }

        /// <summary>The rules waiting to run; null when the service stops.</summary>
        [DataMember]
        public List<QueueInfo> QueueToExecute { get; set; }
    }
}
