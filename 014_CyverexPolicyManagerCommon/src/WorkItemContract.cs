/*
 * Plain data classes for work items: a search query with its filters, the work item record, its
 * history rows, and counts from a merge. None of them carry serialization attributes.
 */
using System;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Date filters such as UpdatedAfter, CreatedAfter and DueDate are plain strings, not DateTime,
    /// so this class enforces no format.
    /// </summary>
    public class WorkItemSearchQuery
    {
        public string Search { get; set; }
        /// <summary>
        /// Limit is 0 when unset, and the three flags ByWorkItemId, ByApprovalWorkItem and
        /// ByRestrictedRule default to false.
        /// </summary>
        public int Limit { get; set; }
        public bool ByWorkItemId { get; set; }
        public string TypeFilter { get; set; }
        public string StateFilter { get; set; }
        public string AssignedFilter { get; set; }
        public string InitiatorFilter { get; set; }
        public string UpdatedAfter { get; set; }
        public string CreatedAfter { get; set; }
        public string ModifiedAfter { get; set; }
        public string DueDate { get; set; }
        public string AdvancedWhere { get; set; }
        public string TargetObject { get; set; }
        public string AssignedTo { get; set; }
        public string LastUpdateBy { get; set; }
        public string UpdateComment { get; set; }
        public bool ByApprovalWorkItem { get; set; }
        public bool ByRestrictedRule { get; set; }
        /// <summary>
        /// TargetObjectSearch and MemberSearch share their names with WorkItem properties.
        /// </summary>
        public string TargetObjectSearch { get; set; }
        public string Member { get; set; }
        public string MemberSearch { get; set; }
        public string OrderBy { get; set; }
    }

    /// <summary>
    /// Type and State are raw long values with no enum attached.
    /// </summary>
    public class WorkItem
    {
        public long Id { get; set; }
        public long Type { get; set; }
        public long State { get; set; }
        public string Payload { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// CreationTimestamp and ExpirationTimestamp are non-nullable and default to
        /// DateTime.MinValue, while LastUpdateTimestamp stays null until set.
        /// </summary>
        public DateTime CreationTimestamp { get; set; }
        public DateTime ExpirationTimestamp { get; set; }
        public string AssignedTo { get; set; }
        public string AssignedToSearch { get; set; }
        public string TargetObject { get; set; }
        public string Initiator { get; set; }
        public string InitiatorSearch { get; set; }
        public string AllParticipants { get; set; }
        public string CreatedByRule { get; set; }
        public string CreationComment { get; set; }
        public DateTime? LastUpdateTimestamp { get; set; }
        public string LastUpdatedByPerson { get; set; }
        public string LastUpdatedByRule { get; set; }
        public string LastUpdateComment { get; set; }
        public string TargetObjectSearch { get; set; }
        public string ScheduledOperation { get; set; }
        public string MemberSearch { get; set; }
        /// <summary>
        /// Both links are nullable, so an item can carry neither an approval work item id nor a
        /// rule id.
        /// </summary>
        public long? ApprovalWorkItemId { get; set; }        
        public Guid? RelatedRuleId { get; set; }
    }

    /// <summary>
    /// Merge counts for one file: for example MergedRecords 40 and TotalRecords 50 means 40 of 50
    /// records merged.
    /// </summary>
    public class DbMergeInfo
    {
        public string File { get; set; }
        public int TotalRecords { get; set; }
        public int MergedRecords { get; set; }
    }

    /// <summary>
    /// Hid and Id are separate long values. PrevState, NewState, EventCategory and Status are
    /// nullable, so a row can leave any of them unset.
    /// </summary>
    public class WorkHistoryItem
    {
        public long Hid { get; set; }
        public long Id { get; set; }
        public long? PrevState { get; set; }
        public long? NewState { get; set; }
        public string UpdatedByRule { get; set; }
        public string UpdatedByPerson { get; set; }
        public DateTime UpdateTimestamp { get; set; }
        public string UpdateComment { get; set; }
        public long? EventCategory { get; set; }
        public long? Status { get; set; }
        public string Details { get; set; }
    }
}
