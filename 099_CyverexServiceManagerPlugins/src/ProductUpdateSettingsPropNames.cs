/*
 * String constants naming properties of product update and risk settings objects, so callers share
 * one spelling. In the code shown, the listener writes LastCheckUpdateTime into the risk settings
 * delta and looks up WhatsNew as a key in a plugin description's Data.
 */
namespace Cyverex.ServiceManager.Plugins
{
    public class ProductUpdateSettingsPropNames
    {
        public const string CurrentVersion = "currentVersion";
        public const string AvailableVersion = "availableVersion";
        public const string WhatsNew = "whatsNew";
        public const string WhatsNewLink = "whatsNewLink";
        public const string UpdateStatus = "updateStatus";
        public const string PackagePath = "packagePath";
        public const string ScheduledAt = "scheduledAt";
        public const string DownloadFolder = "downloadFolder";
        public const string LastCheckUpdateTime = "lastCheckUpdateTime";
        public const string InstallationHistory = "installationHistory";
        public const string Availability = "availability";
        public const string NewVersionAction = "newVersionAction";
    }
}
