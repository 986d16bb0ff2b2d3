namespace Cyverex.PolicyManager.Groups
{
    /// <summary>What one restricted group audit entry tells of.</summary>
    internal enum RgAuditItemType
    {
        NewGroup,
        GroupNotFound,
        GroupCleanup,
        Published,
        Unpublished,
        MemberCountViolation,
        NotEligibleMemberFound,
        NotEligibleMemberRemoved,
        RemoveMemberScheduled,
        ObjectManagedByOtherRule,
        SyncedObjectExcludedFromScope,
        DynamicMembershipGroupExcludedFromScope,
        ApprovalRequestCancelled,
        TgmCancelled
    }
}
