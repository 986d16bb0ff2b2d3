/*
 * Outcome of a report section, numbered in declaration order from Success (0) to Warning (4), so
 * reordering changes each member's number.
 */
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Suspend
{
    /// <summary>
    /// Kind of operational error
    /// </summary>
    public enum ReportSectionStatus
    {
        [EnumMember]
        Success,
        [EnumMember]
        Error,
        [EnumMember]
        Cancel,
        [EnumMember]
        Information,
        [EnumMember]
        Warning
    }
}
