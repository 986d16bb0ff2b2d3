/*
 * Single-bit flag values combined with bitwise OR; for example, va_normalAccount |
 * va_passwordNeverExpires is 512 + 65536 = 66048.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

/// <summary>
/// Defines for userAccountControl, to avoid embedding constants into library code.
/// </summary>
[Flags]
public enum accountControlFlag
{
    va_logonScriptExecuted = 1,
    va_homeDirectoryRequired = 8,
    va_accountLockedOut = 16,
    va_passwordNotRequired = 32,
    va_userCanSendEncryptedPassword = 128,
    va_tempDuplicateAccount = 256,
    /// <summary>
    /// va_normalAccount is 512 = 2^9; test a flag with (value &amp; flag) != 0, since a combined
    /// value seldom equals any one member.
    /// </summary>
    va_normalAccount = 512,
    va_interdomainTrustAccount = 2048,
    va_workstationTrustAccount = 4096,
    va_serverTrustAccount = 8192,
    va_passwordNeverExpires = 65536,
    va_majorityNodeSetLogonAccount = 131072,
    va_smartcardRequired = 262144,
    va_accountTrustedForDelegation = 524288,
    va_accountNotDelegated = 1048576,
    va_useDESKeyOnly = 2097152,
    va_accountDoesNotRequireKerberosPreauthenticationForLogon = 4194304,
    va_passwordExpired = 8388608,
    /// <summary>
    /// This highest member is 16777216 = 2^24, so every combination fits in int.
    /// </summary>
    va_accountTrustedToAuthenticateForDelegation = 16777216
}
