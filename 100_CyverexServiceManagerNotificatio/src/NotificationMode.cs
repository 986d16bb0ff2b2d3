namespace Cyverex.ServiceManager.Notifications.Contracts
{
    /// <summary>
    ///   Represents notification modes.
    /// </summary>
    public enum NotificationMode
    {
        /// <summary>
        /// Explicit numbers keep stored or transmitted mode values stable.
        /// </summary>
        Off = 0,
        Polling = 1,
        Websockets = 2
    }
}
