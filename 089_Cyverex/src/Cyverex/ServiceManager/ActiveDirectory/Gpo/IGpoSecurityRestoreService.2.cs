/*
 * Restores gpoPolicySetting items from remove, update and create lists, and inherits support
 * checks from IGpoSupportedTypesService.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    interface IGpoSecurityRestoreService : IGpoSupportedTypesService
    {
        /// <summary>
        /// Works from a sysvol path with a user name and password, returning a bool.
        /// </summary>
        Task<bool> RestoreGpoSettingsAsync(string sysvolPath, string user, string password, IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems);
        /// <summary>
        /// Takes a local and a target GptInf file path directly, without credentials.
        /// </summary>
        Task<bool> RestoreGpoSettingsAsync(string localGptInfFilePath, string targetGptInfFilePath, IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems);
    }
}
