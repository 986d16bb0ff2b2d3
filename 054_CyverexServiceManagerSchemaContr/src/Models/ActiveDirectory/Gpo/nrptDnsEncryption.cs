/*
 * Ordered levels over uint, from None = 0 through High = 3.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum nrptDnsEncryption : uint
{
    None = 0,
    Low,
    Medium,
    High
}
