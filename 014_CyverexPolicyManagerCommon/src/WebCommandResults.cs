using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Result of a command run for the web portal or the API: status, message, JSON output and the id of an asynchronous run.
    /// </summary>
    [DataContract]
    public class WebCommandResults
    {
        [DataMember]
        public OperationStatusEnum OperationStatus { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string JsonResultData { get; set; }

        [DataMember]
        public string AsyncId { get; set; }
    }
}
