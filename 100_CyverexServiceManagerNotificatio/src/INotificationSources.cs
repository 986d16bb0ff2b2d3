namespace Cyverex.ServiceManager.Notifications.Contracts
{
    /// <summary>
    ///   Used to store notification sources.
    /// </summary>
    public interface INotificationSources
    {
        /// <summary>
        ///   Register a notification source.
        /// </summary>
        /// <param name="sourceName">The source name.</param>
        /// <param name="objectType">The object type.</param>
        void Register(string sourceName, string? objectType = default);

        /// <summary>
        /// Same arguments as Register, for sources created with the generic flag set.
        /// </summary>
        void RegisterGeneric(string sourceName, string? objectType = default);

        /// <summary>
        ///   Gets the source with the specified name.
        /// </summary>
        /// <param name="sourceName">The source name.</param>
        NotificationSource Get(string sourceName);

        /// <summary>
        /// Takes a time zone offset as well as a period, so the returned source can also be a
        /// TimeZoneDependantNotificationSource, whose id gains a third segment.
        /// </summary>
        ChangeStatsNotificationSource GetChangeStats(int period, int timezoneOffset);

        /// <summary>
        ///   Gets all the sources with the specified name.
        /// </summary>
        /// <param name="sourceName">The source name.</param>
        IEnumerable<NotificationSource> GetAll(string sourceName);

        /// <summary>
        ///   Gets all the sources.
        /// </summary>
        IEnumerable<NotificationSource> GetAll();

        /// <summary>
        /// Returns the sources whose ids depend on the given offset, one per period that is not
        /// time zone independent.
        /// </summary>
        IEnumerable<NotificationSource> GetUsersTimezoneDependantNotificationSources(int timezoneOffset);
    }
}
