/*
 * Role checks on an authenticated Azure user: each test looks for one directory role in the user's
 * role list, and the comparison with true turns a null user or null list into false.
 */
using System.Linq;
using Cyverex.ServiceManager.Office365.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts.Extensions
{
    public static class AuthenticatedAzureUserExtension
    {
        public static bool IsGlobalReader(this AuthenticatedAzureUser user) => user?.Roles?.Contains(AzureDirectoryRole.GlobaReader) == true;
        public static bool IsGlobalAdmin(this AuthenticatedAzureUser user) => user?.Roles?.Contains(AzureDirectoryRole.GlobaAdmin) == true;
        public static bool IsTeamsAdmin(this AuthenticatedAzureUser user) => user?.Roles?.Contains(AzureDirectoryRole.TeamsAdmin) == true;
        /// <summary>
        /// True only for a reader who is not also a global admin; a null user gives false, because
        /// the reader check fails even though the admin check also fails.
        /// </summary>
        public static bool IsReadonly(this AuthenticatedAzureUser user) => !user.IsGlobalAdmin() && user.IsGlobalReader();
    }
}
