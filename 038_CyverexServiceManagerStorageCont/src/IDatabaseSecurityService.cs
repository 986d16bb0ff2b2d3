/*
 * Contract for database security tasks: granting owner or sysadmin rights, creating Windows
 * logins, changing passwords, configuring authentication and reading the current principal.
 */
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IDatabaseSecurityService
{
    Task GrantOwnerAsync(string login, string storage = default);
    Task GrantSysAdminAsync(string login);
    Task CreateWindowsLoginAsync(string account);
    Task ChangePasswordAsync(string login, string oldPassword, string newPassword);
    Task ChangeCurrentPasswordAsync(string password);
    /// <summary>
    /// The user and password parameters default to null when omitted.
    /// </summary>
    Task ConfigureAuthenticationAsync(bool sqlAthentication, string user = default, string password = default);
    Task<StorageSecurityPrincipal> GetCurrentPrincipalAsync();
}
