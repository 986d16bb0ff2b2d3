namespace Cyverex.ServiceManager.Audit.Contracts;

/// <summary>
/// Contains all the member definitions of IdentityProtection activities.
/// </summary>
public static class IdentityProtectionActivity
{
    /// <summary>
    /// IdentityProtection
    /// </summary>
    public static class IdentityProtection
    {
        /// <summary>
        /// Update NotificationSettings
        /// </summary>
        public const string UpdateNotificationSettings = "Update NotificationSettings";
    }

    /// <summary>
    /// Other
    /// </summary>
    public static class Other
    {
        /// <summary>
        /// ConfirmAccountCompromised
        /// </summary>
        public const string ConfirmAccountCompromised = "ConfirmAccountCompromised";
        /// <summary>
        /// ConfirmCompromised
        /// </summary>
        public const string ConfirmCompromised = "ConfirmCompromised";
        /// <summary>
        /// ConfirmSafe
        /// </summary>
        public const string ConfirmSafe = "ConfirmSafe";
        /// <summary>
        /// ConfirmServicePrincipalCompromised
        /// </summary>
        public const string ConfirmServicePrincipalCompromised = "confirmServicePrincipalCompromised";
        /// <summary>
        /// ConfirmServicePrincipalCompromised
        /// </summary>
        public const string ConfirmServicePrincipalCompromised2 = "ConfirmServicePrincipalCompromised";
        /// <summary>
        /// dismissServicePrincipal
        /// </summary>
        public const string DismissServicePrincipal = "dismissServicePrincipal";
        /// <summary>
        /// DismissServicePrincipal
        /// </summary>
        public const string DismissServicePrincipal2 = "DismissServicePrincipal";
        /// <summary>
        /// DismissUser
        /// </summary>
        public const string DismissUser = "DismissUser";
    }
}
