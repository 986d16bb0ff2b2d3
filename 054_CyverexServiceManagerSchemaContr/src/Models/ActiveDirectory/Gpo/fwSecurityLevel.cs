/*
 * RequireAuthentication = 0 is the default; Unknown is 2.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum fwSecurityLevel
{
    RequireAuthentication,
    RequireAuthenticationAndEncryption,
    Unknown
}
