/*
 * Translates internal request records for the API by turning IDs into strings, mapping the two
 * internal enums onto the API enums through switch tables, and converting command results only
 * when they are present.
 */
using System;
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Converters
{
    /// <summary>
    /// Converts background request records one way only, from RequestData to requestInfo (the
    /// conversion needs no context); the other direction throws NotSupportedException.
    /// </summary>
    internal sealed class RequestConverter : IAdminObjectConverter<RequestData, requestInfo>
    {
        /// <summary>
        /// This direction is unsupported, so every call throws.
        /// </summary>
        public RequestData ConvertToAdminObject(requestInfo graphObject)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The converter context is ignored, so this overload and the one-argument version give the
        /// same result.
        /// </summary>
        public requestInfo ConvertToGraphObject(RequestData adminObject, IConverterContext convertContext)
        {
            return ConvertToGraphObject(adminObject);
        }

        public requestInfo ConvertToGraphObject(RequestData adminObject)
        {
            // The nullable rule IDs use ?.ToString(), so a missing rule stays null instead of
            // becoming an empty string. Operation is null when Results is null, which keeps
            // ConvertWebCommandResults from receiving null.
            return new requestInfo
            {
                Id = adminObject.Id.ToString(),
                InitialRuleId = adminObject.InitialRuleId?.ToString(),
                InitialRuleName = adminObject.InitialRuleName,
                ExecutingRuleId = adminObject.ExecutingRuleId?.ToString(),
                ExecutingRuleName = adminObject.ExecutingRuleName,
                CanceledBy = adminObject.CanceledBy,
                CancelReason = MapCancelReason(adminObject.CancelReason),
                CompletedAt = adminObject.CompletedAt,
                RequestedAt = adminObject.RequestedAt,
                StartedAt = adminObject.StartedAt,
                Status = MapStatus(adminObject.Status),
                Operation = adminObject.Results == null ? null : AdminToODataConvertUtils.ConvertWebCommandResults(adminObject.Results),
            };
        }

        /// <summary>
        /// Enum values not listed here map to unknown; for example, ClientAborted maps to
        /// terminated and TimeOut to expired.
        /// </summary>
        private static requestCancelReasonType MapCancelReason(RequestCancelReasonEnum reason)
        {
            switch (reason)
            {
                case RequestCancelReasonEnum.Manual:
                    return requestCancelReasonType.canceled;
                case RequestCancelReasonEnum.TimeOut:
                    return requestCancelReasonType.expired;
                case RequestCancelReasonEnum.Failed:
                    return requestCancelReasonType.failed;
                case RequestCancelReasonEnum.ClientAborted:
                    return requestCancelReasonType.terminated;
                case RequestCancelReasonEnum.NoRulesApplied:
                    return requestCancelReasonType.noRulesApplied;
                default: return requestCancelReasonType.unknown;
            }
        }
        
        /// <summary>
        /// Any status not listed falls back to queued, the same value as Pending, so callers cannot
        /// tell an unmapped status from a pending one.
        /// </summary>
        private static requestStatusType MapStatus(RequestStatusEnum reason)
        {
            switch (reason)
            {
                case RequestStatusEnum.Pending:
                    return requestStatusType.queued;
                case RequestStatusEnum.Running:
                    return requestStatusType.running;
                case RequestStatusEnum.PartialComplete:
                    return requestStatusType.partialComplete;
                case RequestStatusEnum.Completed:
                    return requestStatusType.complete;
                case RequestStatusEnum.Cancelled:
                    return requestStatusType.canceled;
                default: return requestStatusType.queued;
            }
        }
    }
}
