/*
 * Six setting names numbered 0 to 5, with EnableAdminAccount as the default.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public enum localPoliciesSystemAccessName
{
    EnableAdminAccount,
    EnableGuestAccount,
    NewAdministratorName,
    NewGuestName,
    LSAAnonymousNameLookup,
    ForceLogoffWhenHourExpire
}
