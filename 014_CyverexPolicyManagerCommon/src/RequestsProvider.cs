using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// Describes request status.
    /// </summary>
    [Serializable]
    [DataContract]
    public enum RequestStatusEnum {
        /// <summary>
        /// Initial request status when Request have been posted and wait
        /// for service to process.
        /// </summary>
        [EnumMember]Pending,
        /// <summary>
        /// A service have taken this request and is
        /// processing it.
        /// </summary>
        [EnumMember]Running,
        /// <summary>
        /// Request has been processed Successfuly.
        /// </summary>
        [EnumMember]Completed,
        /// <summary>
        /// Cancel Request because client application aborted.
        /// </summary>
        [EnumMember]Cancelled,
        /// <summary>
        /// Service encountered an error during request execution.
        /// </summary>
        [EnumMember]Error,
        [EnumMember]PartialComplete
    }

    /// <summary>
    /// Request cancel reason codes.
    /// </summary>
    [DataContract]
    [Serializable]
    public enum RequestCancelReasonEnum {
        /// <summary>
        /// Cancel reason {blank} - will indicate that request is in progress.
        /// </summary>
        [EnumMember]NotSet = 0,
        /// <summary>
        /// Canceled manualy (set by WMI method).
        /// Automatic request does not set this reason,
        /// service will override manual state
        /// and start or continue processing automatic request.
        /// </summary>
        [EnumMember]Manual,
        /// <summary>
        /// Canceled due to time out.
        /// Should be set when request have no activity during
        /// pre-set interval in minutes in the properties. Time-out modes:
        /// zero or negative value – Interval is not set (OFF) ‐ auto cancel
        /// disabled (same as “Cancel request if it was in progress more than” = 0, in UI).
        /// 1 and more – value specifies time-out in minutes. Zero or null
        /// reset start time (same as restart). In AdminConsole - timer should be there only when
        /// in progress.
        /// </summary>
        [EnumMember]TimeOut,
        /// <summary>
        /// Cancelled because client application aborted.
        /// Caller does not expect return, it based on request ID and Auto ID.
        /// </summary>
        [EnumMember]ClientAborted,
        /// <summary>
        /// You cannot proceed with request action due to queue/history overrun.
        /// When history limit reached no new requests should be created.
        /// </summary>
        [EnumMember]QueueLimit,
        /// <summary>
        /// The request is already run.
        /// </summary>
        [EnumMember]AlreadyRun,
        [EnumMember]Failed = 6,
        [EnumMember]NoRulesApplied = 7
    }
}
