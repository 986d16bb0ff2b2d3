using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Answer of an extension operation: its outcome, the extension it concerns and the text to show.
    /// </summary>
    [DataContract]
    public class ExtReturnData
    {
        [DataMember]
        public ExtReturnDataTypeEnum ReturnType { get; set; }

        [DataMember]
        public string ExtId { get; set; }

        [DataMember]
        public string Details { get; set; }
    }
}
