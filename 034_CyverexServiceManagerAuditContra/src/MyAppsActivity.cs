namespace Cyverex.ServiceManager.Audit.Contracts;

/// <summary>
/// References all the parameters for My Apps activity.
/// </summary>
public static class MyAppsActivity
{
    /// <summary>
    /// Application activity.
    /// </summary>
    public static class Application
    {
        /// <summary>
        /// Creates shared collection for user.
        /// </summary>
        public const string CreateApplicationCollection = "Create application collection";
        /// <summary>
        /// Deletes shared collection for user.
        /// </summary>
        public const string DeleteApplicationCollection = "Delete application collection";
        /// <summary>
        /// Updates shared collection for user.
        /// </summary>
        public const string UpdateApplicationCollection = "Update application collection";
        /// <summary>
        /// Updates order of shared collections for user.
        /// </summary>
        public const string UpdateApplicationCollectionOrder = "Update application collection order";
    }
}
