using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager.MigrateRules
{
    using System;
    using System.Linq;

    /// <summary>
    /// Helpers that read legacy license cache locations from the settings stored by DbManager.
    /// </summary>
    internal static class DbManagerExtensions
    {
        /// <summary>
        /// Get the full path to the legacy Office365 license cache file.
        /// </summary>
        /// <param name="dbManager">The database manager instance.</param>
        /// <returns>Returns full path to the license cache file.
        /// If there was no license checked yet, then returns null.</returns>
        internal static string GetLegacyO365LicenseCacheFile(this DbManager dbManager)
        {
            string licenseCachePath = null;
            // Query legacy license cache path from database.
            var extConfig = dbManager.GetExtSettings("Office365Ext");
            if (extConfig != null)
            {
                // The setting id is matched case-insensitively, and the first match wins when it
                // appears more than once.
                var licenseCacheFile = extConfig.FirstOrDefault(u => StringComparer.OrdinalIgnoreCase.Equals(u.Id, "Office365_LicenseDef"));
                if (licenseCacheFile != null)
                {
                    licenseCachePath = licenseCacheFile.Val;
                }
            }

            // Stays null when the extension settings or the setting entry are absent.
            return licenseCachePath;
        }

        /// <summary>
        /// Get the full path to the cache file.
        /// </summary>
        /// <param name="dbManager">The database manager instance.</param>
        /// <returns>Returns full path to the license cache file.
        /// If there was no license checked yet, then returns null.</returns>
        internal static string GetM365LicenseCacheFile(this DbManager dbManager)
        {
            string legacyLicenseCachePath = GetLegacyO365LicenseCacheFile(dbManager);
            string licenseCachePath = legacyLicenseCachePath;
            // Null, empty or whitespace paths pass through unchanged, so callers get the same "no
            // license checked yet" signal.
            if (!string.IsNullOrWhiteSpace(legacyLicenseCachePath))
            {
                // The new cache sits next to the legacy file: "C:\\Data\\lic.xml" becomes
                // "C:\\Data\\MS365LicenseCache.xml".
                licenseCachePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(legacyLicenseCachePath),
                    "MS365LicenseCache.xml");
            }

            return licenseCachePath;
        }
    }
}
