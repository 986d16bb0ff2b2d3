/*
 * Five actions numbered 0 to 4; SecureServer is the default.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum connectionSecurityRuleAction
{
    SecureServer,
    Boundary,
    Secure,
    DoNotSecure,
    Unknown
}
