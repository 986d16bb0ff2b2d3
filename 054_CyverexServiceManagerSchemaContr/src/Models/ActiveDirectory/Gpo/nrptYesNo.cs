/*
 * Explicit uint yes/no pair in which zero means No.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum nrptYesNo : uint
{
    No = 0,
    Yes = 1
}
