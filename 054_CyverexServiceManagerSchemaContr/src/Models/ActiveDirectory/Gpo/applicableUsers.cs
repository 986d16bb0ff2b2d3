/*
 * All = 0 is the default value; NonAdmins is 1.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum applicableUsers
{
    All,
    NonAdmins
}
