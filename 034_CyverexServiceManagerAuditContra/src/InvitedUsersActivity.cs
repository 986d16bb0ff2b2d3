namespace Cyverex.ServiceManager.Audit.Contracts;

/// <summary>
/// References all the parameters for Invited Users activity.
/// </summary>
public static class InvitedUsersActivity
{
    /// <summary>
    /// User activities.
    /// </summary>
    public static class User
    {
        /// <summary>
        /// The external user was deleted.
        /// </summary>
        public const string DeleteExternalUser = "Delete external user";
        /// <summary>
        /// The user is unsubscribed and notification not send.
        /// </summary>
        public const string EmailNotSentUserUnsubscribed = "Email not sent, user unsubscribed";
        /// <summary>
        /// The user was subscribed.
        /// </summary>
        public const string EmailSubscribed = "Email subscribed";
        /// <summary>
        /// The user was unsubscribed.
        /// </summary>
        public const string EmailUnsubscribed = "Email unsubscribed";
        /// <summary>
        /// Invitation email sent.
        /// </summary>
        public const string InvitationEmail = "Invitation Email";
        /// <summary>
        /// External user was invited.
        /// </summary>
        public const string InviteExternalUser = "Invite external user";
        /// <summary>
        /// External user was invited and invitation status reset.
        /// </summary>
        public const string InviteExternalUserWithResetInvitationStatus = "Invite external user with reset invitation status";
        /// <summary>
        /// Internal user was invited to B2B collaboration.
        /// </summary>
        public const string InviteInternalUserToB2BCollaboration = "Invite internal user to B2B collaboration";
        /// <summary>
        /// External user has requested invite redemption.
        /// </summary>
        public const string RedeemExternalUserInvite = "Redeem external user invite";
        /// <summary>
        /// Viral tenant creation.
        /// </summary>
        public const string ViralTenantCreation = "Viral tenant creation";
        /// <summary>
        /// Viral user creation.
        /// </summary>
        public const string ViralUserCreation = "Viral user creation";
    }
}
