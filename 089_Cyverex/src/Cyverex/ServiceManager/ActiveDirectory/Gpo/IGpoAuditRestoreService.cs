/*
 * Restores gpoPolicySetting items passed as separate remove, update and create lists, each
 * overload returning a bool. Support checks come from IGpoSupportedTypesService.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    interface IGpoAuditRestoreService : IGpoSupportedTypesService
    {
        /// <summary>
        /// Works from a sysvol path with a user name and password.
        /// </summary>
        Task<bool> RestoreGpoSettingsAsync(string sysvolPath, string user, string password, IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems);
        /// <summary>
        /// Takes a local and a target GptInf file path directly, with no credentials.
        /// </summary>
        Task<bool> RestoreGpoSettingsAsync(string localGptInfFilePath, string targetGptInfFilePath, IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems);
    }
}
