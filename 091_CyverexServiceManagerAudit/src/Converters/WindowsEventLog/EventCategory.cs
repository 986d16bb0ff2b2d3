/*
 * Holds the display category strings that event entry types return from Category, such as password
 * change, password reset or user account management.
 */
namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    public static class EventCategory
    {
        public const string AccountLockout = "Account Lockout";
        public const string DirectoryServiceAccess = "Directory Service Access";
        public const string SecurityGroupManagement = "Security Group Management";
        public const string UserAccountManagement = "User Account Management";
        public const string AdminChangeHistory = "Admin Change History";
        public const string PasswordReset = "Password Reset";
        public const string PasswordChange = "Password Change";
    }
}
