/*
 * Restores registry-based gpoPolicySetting items for one GPO on a domain controller, and inherits
 * support checks from IGpoSupportedTypesService.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    interface IGpoRegistryRestoreService : IGpoSupportedTypesService
    {
        /// <summary>
        /// Takes updatedLiveItems besides the remove, update and create lists, and returns no
        /// result value.
        /// </summary>
        Task RestoreGpoSettingsAsync(string dcDnsName, string gpoGuid, string sysvolPath, string user, string password, IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems, IEnumerable<gpoPolicySetting> updatedLiveItems);
        /// <summary>
        /// isComputerHive chooses which hive's version the call targets.
        /// </summary>
        Task IncrementVersion(string dcDnsName, string gpoGuid, string user, string password, bool isComputerHive);
    }
}
