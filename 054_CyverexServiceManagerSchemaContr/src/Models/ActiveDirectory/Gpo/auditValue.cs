/*
 * Same numbers as auditSettingValue, but int-based and with Off for zero.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

[Flags]
public enum auditValue
{
    Off = 0,
    Success = 1,
    Failure = 2
}
