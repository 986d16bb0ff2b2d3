/*
 * Flag bits starting at 0x2; no member is zero or 0x1.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

[Flags]
public enum nrptConfig : uint
{
    Dns = 0x00000002,
    Direct = 0x00000004,
    Generic = 0x00000008,
    Encoding = 0x00000010
}
