/*
 * Defines MFA fraud-report and registration activity names; UserRegisteredSecurityInfo holds the
 * same text as AuthenticationMethodsActivity.User.UserRegisteredSecurityInfo2.
 */
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public static class AzureMFAActivity
    {
        public static class User
        {
            public const string Op0 = "Fraud reported - no action taken";
            public const string Op1 = "Fraud reported - user is blocked for MFA";
            public const string UserRegisteredSecurityInfo = "User registered security info";
        }
    }
}
