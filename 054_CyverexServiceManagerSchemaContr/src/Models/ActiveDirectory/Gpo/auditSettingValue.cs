/*
 * Flags over uint; auditing both outcomes is Success | Failure = 3.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

[Flags]
public enum auditSettingValue : uint
{
    NoAuditing = 0,
    Success = 1,
    Failure = 2
}
