/*
 * Restores script gpoPolicySetting items from remove, update and create lists, and inherits
 * support checks from IGpoSupportedTypesService.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    interface IGpoScriptsRestoreService : IGpoSupportedTypesService
    {
        /// <summary>
        /// Uses a sysvol path with credentials and returns a bool.
        /// </summary>
        Task<bool> RestoreGpoSettingsAsync(string sysvolPath, string user, string password, IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems);
        /// <summary>
        /// Works between a local temp directory and a target sysvol path, and returns a sequence of
        /// strings instead of a bool.
        /// </summary>
        Task<IEnumerable<string>> RestoreGpoSettingsAsync(string localTempDirPath, string targetSysVolPath, IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems);
    }
}
