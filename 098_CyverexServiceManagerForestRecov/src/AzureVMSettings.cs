/*
 * Groups Azure VM settings: image version extractors, an image version map, and restriction lists
 * for admin user names and passwords.
 */
using Cyverex.ServiceManager.Cloud;

namespace Cyverex.ServiceManager.ForestRecovery
{
    internal class AzureVMSettings
    {
        public VMImageVersionExtractor[] versionExtractors { get; set; }

        public VMImageMapEntry[] imageVersionMap { get; set; }

        public string[] adminNameRestrictions { get; set; }

        public string[] adminPasswordRestrictions { get; set; }
    }
}
