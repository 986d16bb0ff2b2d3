/*
 * Severity of a post-update report item, ordered Information (0), Warning (1), Error (2).
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    [Serializable]
    [DataContract]
    public enum PostUpdateReportItemSeverityEnum {
        [EnumMember]Information,
        [EnumMember]Warning,
        [EnumMember]Error
    }
}
