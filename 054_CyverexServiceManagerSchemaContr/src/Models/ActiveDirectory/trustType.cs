/*
 * Values 1 to 3 with no zero member, so the default value has no name.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public enum trustType
{
    downLevel = 0x1,
    upLevel = 0x2,
    nonWindows = 0x3
}
