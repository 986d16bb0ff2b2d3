namespace Cyverex.ServiceManager.Notifications.Contracts
{
    /// <summary>
    ///   Represents a notification action
    /// </summary>
    public enum NotificationAction
    {
        /// <summary>
        /// Values start at zero; other members follow in order, so reordering changes their
        /// numbers.
        /// </summary>
        Add = 0,
        Remove,
        Modify,
        Notify
    }
}
