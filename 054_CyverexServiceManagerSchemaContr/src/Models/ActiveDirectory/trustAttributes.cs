/*
 * Single-bit flags; declaration order is not bit order, since va_PIMTrust (0x400) follows 0x800,
 * and 0x100 has no member.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

[Flags]
public enum trustAttributes
{
    // Constants for trustAttributes
    va_nonTransitive = 0x00000001,
    /// <summary>
    /// Combine flags with OR; for example, va_nonTransitive | va_upLevelOnly = 0x3.
    /// </summary>
    va_upLevelOnly = 0x00000002,
    va_quarantinedDomain = 0x00000004,
    va_forestTransitive = 0x00000008,
    va_crossOrganization = 0x00000010,
    va_withinForest = 0x00000020,
    va_treatAsExternal = 0x00000040,
    va_usesRc4Encryption = 0x00000080,
    va_crossOrganizationNoTGTDelegation = 0x00000200,
    va_crossOrganizationEnableTGTDelegation = 0x00000800,
    va_PIMTrust = 0x00000400
}
