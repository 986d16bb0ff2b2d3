/*
 * Decides whether a backup set suits a host OS version. Both version strings must parse, and the
 * host version must be equal to or newer than the backup's.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using System;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions
{
    public static class BackupExtension
    {
        #region " Methods "

        public static bool IsCompatible(this backupSet backup, string osVersion)
        {
            if (backup?.osVersion == null || osVersion == null)
            {
                return false;
            }
            if (!Version.TryParse(backup?.osVersion, out var backupOsVersion))
            {
                return false;
            }
            if (!Version.TryParse(osVersion, out var osVersion2))
            {
                if (osVersion.Contains("("))
                {
                    // Trace for "10.0 (17763)": the opening parenthesis becomes a dot, the closing
                    // one and the spaces are removed, and ".0" is appended, giving "10.0.17763.0".
                    // If that still fails to parse, the result is false.
                    osVersion = osVersion.Replace("(", ".").Replace(")", string.Empty).Replace(" ", string.Empty) + ".0";
                }
                if (!Version.TryParse(osVersion, out osVersion2))
                {
                    return false;
                }
            }
            return osVersion2 >= backupOsVersion;
        }

        #endregion
    }
}
