/*
 * Keeps an in-memory audit trail of restricted-group processing, with entries grouped by operation
 * type in a dictionary of lists. The typed helpers (ApprovalCancelled, MemberRemoved, NewGroup and
 * so on) fix the operation type and fill unused fields with null, then pass everything to
 * AddAuditItem. GetItemCount and GetErrorsCount answer summary questions from the grouped lists.
 * ConvertToPsObjects flattens the lists into PowerShell rows whose Operation column holds a
 * resource string. Rows come out grouped by type, in the dictionary's key enumeration order, and
 * within a type in the order they were added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace Cyverex.PolicyManager.Groups
{
    internal sealed class RestrictedGroupAuditLog
    {
        /// <summary>
        /// One audit row. Member, WorkitemId and Message stay null when the helper that created the
        /// row does not supply them.
        /// </summary>
        private sealed class AuditItem
        {
            public RgAuditItemType Type { get; set; }

            public RgAuditItemStatus Status { get; set; }

            public string Target { get; set; }

            public string Member { get; set; }

            /// <summary>
            /// Only ApprovalCancelled, TgmCancelled and MemberRemoveScheduled always pass a work
            /// item id; AddAuditItem leaves it null unless a caller supplies one.
            /// </summary>
            public long? WorkitemId { get; set; }

            public string Message { get; set; }
        }

        /// <summary>
        /// A type's list is created on the first add for that type and nothing here removes
        /// entries, so any key present has at least one item.
        /// </summary>
        private readonly Dictionary<RgAuditItemType, List<AuditItem>> auditItems = new Dictionary<RgAuditItemType, List<AuditItem>>();

        /// <summary>
        /// Builds a new list on every call, so changing the returned rows does not touch the log;
        /// an empty log yields an empty sequence.
        /// </summary>
        internal IEnumerable<PSObject> ConvertToPsObjects()
        {
            var result = new List<PSObject>();
            foreach (var item in auditItems)
            {
                foreach (var auditItem in item.Value)
                {
                    var psItem = new PSObject();
                    psItem.Properties.Add(new PSNoteProperty("Operation", GetAuditItemOperation(auditItem)));
                    psItem.Properties.Add(new PSNoteProperty("Status", auditItem.Status.ToString()));
                    // The column names contain spaces, so PowerShell callers must quote them (for
                    // example 'Target Group').
                    psItem.Properties.Add(new PSNoteProperty("Target Group", auditItem.Target));
                    psItem.Properties.Add(new PSNoteProperty("Member", auditItem.Member));
                    // Rows without a work item get a null Task ID rather than zero.
                    psItem.Properties.Add(new PSNoteProperty("Task ID", auditItem.WorkitemId));
                    psItem.Properties.Add(new PSNoteProperty("Message", auditItem.Message));
                    result.Add(psItem);
                }
            }

            return result;
        }

        /// <summary>
        /// The last parameter becomes the row's Message for any status, so informational helpers
        /// also use it for non-error text.
        /// </summary>
        internal void AddAuditItem(RgAuditItemType type, RgAuditItemStatus status, string target, string memberName = null, long? workItemId = null, string errorMessage = null)
        {
            var item = new AuditItem()
            {
                Type = type,
                Status = status,
                Target = target,
                Member = memberName,
                WorkitemId = workItemId,
                Message = errorMessage,
            };

            List<AuditItem> list;
            // Creates the list for a type on first use, so later adds of that type append to the
            // same list.
            if (!this.auditItems.TryGetValue(item.Type, out list))
            {
                this.auditItems[item.Type] = list = new List<AuditItem>();
            }

            list.Add(item);
        }

        internal void ApprovalCancelled(RgAuditItemStatus status, string target, long workItemId, string message)
        {
            this.AddAuditItem(RgAuditItemType.ApprovalRequestCancelled, status, target, null, workItemId, message);
        }

        internal void TgmCancelled(RgAuditItemStatus status, string target, string memberName, long workItemId, string message)
        {
            this.AddAuditItem(RgAuditItemType.TgmCancelled, status, target, memberName, workItemId, message);
        }

        internal void MemberRemoveScheduled(RgAuditItemStatus status, string target, string memberName, long workItemId, string message)
        {
            this.AddAuditItem(RgAuditItemType.RemoveMemberScheduled, status, target, memberName, workItemId, message);
        }

        /// <summary>
        /// Removal rows carry no work item id; the optional error is stored as the message.
        /// </summary>
        internal void MemberRemoved(RgAuditItemStatus status, string target, string memberName, string error = null)
        {
            this.AddAuditItem(RgAuditItemType.NotEligibleMemberRemoved, status, target, memberName, null, error);
        }

        internal void NewGroup(RgAuditItemStatus status, string target, string message = null)
        {
            this.AddAuditItem(RgAuditItemType.NewGroup, status, target, null, null, message);
        }

        internal void PublishGroup(RgAuditItemStatus status, string target, string message = null)
        {
            this.AddAuditItem(RgAuditItemType.Published, status, target, null, null, message);
        }

        internal void UnpublishGroup(RgAuditItemStatus status, string target, string message = null)
        {
            this.AddAuditItem(RgAuditItemType.Unpublished, status, target, null, null, message);
        }

        internal void GroupCleanup(RgAuditItemStatus status, string target, string message = null)
        {
            this.AddAuditItem(RgAuditItemType.GroupCleanup, status, target, null, null, message);
        }

        /// <summary>
        /// Returns 0 for a type that was never added, rather than throwing.
        /// </summary>
        internal int GetItemCount(RgAuditItemType itemType)
        {
            List<AuditItem> items;
            if (!this.auditItems.TryGetValue(itemType, out items))
            {
                return 0;
            }

            return items.Count;
        }

        /// <summary>
        /// Scans every type's list. For example, two Error rows of NewGroup plus one Error row of
        /// GroupNotFound give 2.
        /// </summary>
        internal int GetErrorsCount()
        {
            int result = 0;

            foreach (var item in this.auditItems)
            {
                // skip GROUPNOTFOUND entries, they are not counted as errors
                result += item.Value.Count(a => a.Status == RgAuditItemStatus.Error && a.Type != RgAuditItemType.GroupNotFound);
            }

            return result;
        }

        /// <summary>
        /// Maps each operation type to its resource display string. Any type without a case falls
        /// back to the enum name through the default branch.
        /// </summary>
        private string GetAuditItemOperation(AuditItem item)
        {
            var type = item.Type;
            switch (type)
            {
                case RgAuditItemType.NewGroup:
                    return Resource.RgAuditTypeNewGroup;
                case RgAuditItemType.Published:
                    return Resource.RgAuditTypePublished;
                case RgAuditItemType.MemberCountViolation:
                    return Resource.RgAuditTypeMemberCountViolation;
                case RgAuditItemType.NotEligibleMemberFound:
                    return Resource.RgAuditTypeNotEligibleMemberFound;
                case RgAuditItemType.NotEligibleMemberRemoved:
                    return Resource.RgAuditTypeNotEligibleMemberRemoved;
                case RgAuditItemType.RemoveMemberScheduled:
                    return Resource.RgAuditTypeRemoveMemberScheduled;
                case RgAuditItemType.GroupNotFound:
                    return Resource.RgAuditTypeGroupNotFound;
                case RgAuditItemType.GroupCleanup:
                    return Resource.RgAuditTypeGroupCleanup;
                case RgAuditItemType.ApprovalRequestCancelled:
                    return Resource.RgAuditTypeApprovalRequestCancelled;
                case RgAuditItemType.TgmCancelled:
                    return Resource.RgAuditTypeTgmCancelled;
                case RgAuditItemType.ObjectManagedByOtherRule:
                    return Resource.RgAuditTypeObjectManagedByOtherRule;
                case RgAuditItemType.SyncedObjectExcludedFromScope:
                    return Resource.RgAuditTypeSyncedObjectExcludedFromScope;
                case RgAuditItemType.DynamicMembershipGroupExcludedFromScope:
                    return Resource.RgAuditTypeDynamicMembershipGroupExcludedFromScope;
                case RgAuditItemType.Unpublished:
                    return Resource.RgAuditTypeUnpublished;
                default:
                    return item.Type.ToString();
            }
        }
    }
}
