using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    /// <summary>
    /// Handles restore operations for GPO objects.
    /// </summary>
    public interface IGpoRestoreService
    {
        /// <summary>
        /// Restores GPO settings.
        /// </summary>
        Task<KeyValuePair<string, UpdateAction>[]> RestoreGpoSettingAsync(
            string domainId,
            string gpoGuid,
            string sysvolPath,
            int versionNumber,
            byte[] securityDescriptor,
            IEnumerable<gpoPolicySetting> gpoPolicySetting,
            IEnumerable<gpoPolicySetting> gpoLivePolicySetting);

        /// <summary>
        /// Whether restore for the requested GPO settings is supported by service.
        /// Useful to filter gpos settings having RE flag.
        /// </summary>
        /// <param name="gpoPolicySetting">List of Gpo policy setting</param>
        /// <returns>True or False accordingly.</returns>
        bool IsSupportedRestore(IEnumerable<GraphObject> gpoPolicySetting);

        /// <summary>
        /// Returns Supported types.
        /// </summary>
        IEnumerable<Type> GetSupportedTypes();

        /// <summary>
        /// Ensures that necessary files are restored into SYSVOL.
        /// </summary>
        Task<string> EnsureSysvolFilesAsync(
            string domainId,
            string gpoSysvolPath,
            string gpoGuid,
            int versionNumber,
            byte[] securityDescriptor);

        /// <summary>
        /// Increments the version number for the specified GPC.
        /// Used when a policy setting is restored because it is marked [RE].
        /// </summary>
        Task<int> IncrementGpcVersionNumberAsync(
            string domainId,
            string gpcDn);
    }
}
