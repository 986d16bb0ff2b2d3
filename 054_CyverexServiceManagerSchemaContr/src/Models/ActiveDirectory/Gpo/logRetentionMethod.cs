/*
 * AsNeeded = 0 is the default; ByDays is 1 and Manually is 2.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum logRetentionMethod
{
    AsNeeded,
    ByDays,
    Manually
}
