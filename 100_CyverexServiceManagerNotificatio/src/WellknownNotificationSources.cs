namespace Cyverex.ServiceManager.Notifications.Contracts
{
    /// <summary>
    ///   Represents wellknown notification sources.
    /// </summary>
    public enum WellknownNotificationSources
    {
        /// <summary>
        /// ChangeStats is fixed at zero and its lowercased name is the prefix of every change-stats
        /// source id.
        /// </summary>
        ChangeStats = 0,
        Jobs,
        AppEvents,
        RecoveryPlans,
        BackupPlans,
    }
}
