/*
 * Defines the constant string names available for log matchers, including Admin and Default.
 */
namespace Cyverex.ServiceManager.Audit
{
    internal static class MatcherName
    {
        internal const string AD = "AD";
        internal const string AzureAD = "AzureAD";
        internal const string Teams = "Teams";
        internal const string EXO = "EXO";
        internal const string Admin = "Admin";
        internal const string Default = "Default";
    }
}
