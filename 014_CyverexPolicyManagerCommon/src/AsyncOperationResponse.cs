using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// State of an asynchronous service operation, polled by its id.
    /// </summary>
    [DataContract]
    public class AsyncOperationResponse
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public AsyncOperationStatusEnum Status { get; set; }

        [DataMember]
        public string Error { get; set; }
    }
}
