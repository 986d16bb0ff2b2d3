/*
 * Named string constants for service names, kept in one static class so callers can refer to a
 * fixed text by identifier instead of repeating the literal. Being const, each value is copied
 * into any assembly that uses it at compile time, so a changed value reaches other assemblies only
 * after they are rebuilt.
 */
namespace Cyverex.ServiceManager.Audit.Contracts;

public static class AzureServices
{
    public const string CoreDirectory = "Core Directory";
    public const string InvitedUsers = "Invited Users";
    public const string AADManagementUX = "AAD Management UX";
    public const string AccessReviews = "Access Reviews";
    public const string AccountProvisioning = "Account Provisioning";
    public const string ApplicationProxy = "Application Proxy";
    public const string AuthenticationMethods = "Authentication Methods";
    public const string AzureADRecommendations = "Azure AD Recommendations";
    public const string AzureMFA = "Azure MFA";
    public const string B2C = "B2C";
    public const string ConditionalAccess = "Conditional Access";
    public const string DeviceRegistrationService = "Device Registration Service";
    public const string EntitlementManagement = "Entitlement Management";
    public const string HybridAuthentication = "Hybrid Authentication";
    /// <summary>
    /// Shares its name with the nested class B2CActivity.IdentityProtection, but the two are
    /// separate members of different types, so code that imports both must qualify the outer type.
    /// </summary>
    public const string IdentityProtection = "Identity Protection";
    public const string MIMService = "MIM Service";
    public const string MobilityManagement = "Mobility Management";
    public const string MyApps = "MyApps";
    public const string PIM = "PIM";
    public const string SelfServiceGroupManagement = "Self-service Group Management";
    public const string SelfSservicePasswordManagement = "Self-service Password Management";
    public const string TermsOfUse = "Terms of Use";
}
