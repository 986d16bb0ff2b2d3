/*
 * None = 0 is the default; NonLibraries is 1 and All is 2.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum applicableBinaries
{
    None,
    NonLibraries,
    All
}
