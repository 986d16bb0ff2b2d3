/*
 * Defines display-name constants for access review activities, split into Directory, Policy and
 * User groups that name the target kind. The values are plain const strings that callers compare
 * or assign, and every class is static and holds no state.
 */
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public static class AccessReviewsActivity
    {
        public static class Directory
        {
            /// <summary>
            /// Paired link and unlink values for program controls.
            /// </summary>
            public const string LinkProgramControl = "Link program control";
            public const string UnlinkProgramControl = "Unlink program control";
        }
        /// <summary>
        /// Policy covers the review lifecycle, decisions and requests; DeleteAccessReview also
        /// appears in User with the same text, so the value alone does not show which group it
        /// belongs to.
        /// </summary>
        public static class Policy
        {
            public const string AccessReviewEnded = "Access review ended";
            public const string ApplyDecision = "Apply decision";
            public const string ApproveDecision = "Approve decision";
            public const string CancelRequest = "Cancel request";
            public const string CreateAccessReview = "Create access review";
            public const string CreateRequest = "Create request";
            public const string DeleteAccessReview = "Delete access review";
            public const string DeleteApprovals = "Delete approvals";
            public const string DenyDecision = "Deny decision";
            /// <summary>
            /// The value keeps its apostrophe, so a comparison must match that character exactly.
            /// </summary>
            public const string DontKnowDecision = "Don't know decision";
            public const string RequestExpired = "Request expired";
            public const string ResetDecision = "Reset decision";
            public const string UpdateAccessReview = "Update access review";
            public const string UpdatePartnerDirectorySettings = "Update partner directory settings";
            public const string UpdateRequest = "Update request";
        }
        /// <summary>
        /// User covers applying reviews, business flows and governance policy templates, including
        /// the approve-all and deny-all request actions.
        /// </summary>
        public static class User
        {
            public const string ApplyReview = "Apply review";
            public const string ApproveAllRequestsInBusinessFlow = "Approve all requests in business flow";
            public const string AutoApplyReview = "Auto apply review";
            /// <summary>
            /// Written as Auto Review with a capital R; default .NET string equality is ordinal and
            /// case-sensitive, so matching text must use the same case.
            /// </summary>
            public const string AutoReview = "Auto Review";
            public const string CreateBusinessFlow = "Create business flow";
            public const string CreateGovernancePolicyTemplate = "Create governance policy template";
            public const string DeleteAccessReview = "Delete access review";
            public const string DeleteBusinessFlow = "Delete business flow";
            public const string DeleteGovernancePolicyTemplate = "Delete governance policy template";
            public const string DenyAllDecisions = "Deny all decisions";
            public const string DenyAllRequestsInBusinessFlow = "Deny all requests in business flow";
            public const string RequestApproved = "Request approved";
            public const string RequestDenied = "Request denied";
            public const string UpdateBusinessFlow = "Update business flow";
            public const string UpdateGovernancePolicyTemplate = "Update governance policy template";
        }

    }
}
