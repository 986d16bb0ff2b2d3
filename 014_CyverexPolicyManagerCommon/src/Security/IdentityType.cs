/*
 * Identity kinds. None is 0, the default for an unset value.
 */
namespace Cyverex.PolicyManager.Common.Security
{
    public enum IdentityType
    {
        None,
        Windows,
        O365,
        Okta,
        Ping,
        AccessToken_PowerShell
    }
}
