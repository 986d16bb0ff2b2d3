using System;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    /// <summary>
    /// A background request posted by a client: the rules it ran, its state and the result of its operation.
    /// </summary>
    public class requestInfo
    {
        public string Id { get; set; }
        public string InitialRuleId { get; set; }
        public string InitialRuleName { get; set; }
        public string ExecutingRuleId { get; set; }
        public string ExecutingRuleName { get; set; }
        public requestStatusType Status { get; set; }
        public requestCancelReasonType CancelReason { get; set; }
        public string CanceledBy { get; set; }
        public DateTimeOffset RequestedAt { get; set; }
        public DateTimeOffset? StartedAt { get; set; }
        public DateTimeOffset? CompletedAt { get; set; }
        public webActionResult Operation { get; set; }
    }

    public enum requestStatusType
    {
        queued,
        running,
        partialComplete,
        complete,
        canceled
    }

    public enum requestCancelReasonType
    {
        unknown,
        canceled,
        expired,
        failed,
        terminated,
        noRulesApplied
    }
}
