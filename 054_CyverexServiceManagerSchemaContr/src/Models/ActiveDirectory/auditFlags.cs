/*
 * Same 0, 1 and 2 values as auditValue, for Success and Failure.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

[Flags]
public enum auditFlags
{
    None = 0,
    Success = 0x1,
    Failure = 0x2
}
