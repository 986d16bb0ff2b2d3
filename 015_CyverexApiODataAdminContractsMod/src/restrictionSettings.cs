/*
 * Limits on a restricted group: comment and ticket requirements, what happens to members who are
 * not eligible, a member count cap, a maximum period in hours, and how membership expiry is
 * enforced.
 */
namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public enum notEligibleMemberAction
    {
        reportOnly = 0,
        reportAndRemove = 1,
        ignore = 2
    }

    public enum membershipExpiration
    {
        notEnforced = 0,
        enforcedOnNewMembers = 1,
        enforcedOnAllMembers = 2
    }
    public class restrictionSettings
    {
        public bool CommentRequired { get; set; }
        public bool TicketRequired { get; set; }
        public notEligibleMemberAction NonEligibleMemberAction { get; set; }
        public int MaxMembersCount { get; set; }
        public int MaxPeriodInHours { get; set; }
        public membershipExpiration MembershipExpiration { get; set; }

    }
}
