/*
 * Restores gpoPreference items passed as remove, update and create lists, and inherits support
 * checks from IGpoSupportedTypesService.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    interface IGpoPreferencesRestoreService : IGpoSupportedTypesService
    {
        /// <summary>
        /// Works from a sysvol path plus a user name and password.
        /// </summary>
        Task<bool> RestoreGpoSettingsAsync(string sysvolPath, string user, string password, IEnumerable<gpoPreference> removeItems, IEnumerable<gpoPreference> updateItems, IEnumerable<gpoPreference> createItems);
        /// <summary>
        /// Named differently from the first method, and takes a second, local sysvol path instead
        /// of credentials.
        /// </summary>
        Task<bool> RestoreGpoPreferencesAsync(string sysvolPath, string localSysVolPath, IEnumerable<gpoPreference> removedItems, IEnumerable<gpoPreference> updatedItems, IEnumerable<gpoPreference> createdItems);
    }
}
