/*
 * Holds one nested static class, Policy, of string constants whose values start with Add, Delete
 * or Update, each paired with an object kind such as named location or conditional access policy.
 */
namespace Cyverex.ServiceManager.Audit.Contracts;

public static class ConditionalAccessActivity
{
    /// <summary>
    /// B2CActivity also has a nested Policy class; their values do not overlap, so code must
    /// qualify which Policy it means.
    /// </summary>
    public static class Policy
    {
        public const string AddAuthenticationContextClassReference = "Add AuthenticationContextClassReference";
        public const string AddConditionalAccessPolicy = "Add conditional access policy";
        public const string AddNamedLocation = "Add named location";
        public const string DeleteAuthenticationContextClassReference = "Delete AuthenticationContextClassReference";
        public const string DeleteConditionalAccessPolicy = "Delete conditional access policy";
        public const string DeleteNamedLocation = "Delete named location";
        public const string UpdateAuthenticationContextClassReference = "Update AuthenticationContextClassReference";
        public const string UpdateConditionalAccessPolicy = "Update conditional access policy";
        public const string UpdateContinuousAccessEvaluation = "Update continuous access evaluation";
        public const string UpdateNamedLocation = "Update named location";
        public const string UpdateSecurityDefaults = "Update security defaults";
    }
}
