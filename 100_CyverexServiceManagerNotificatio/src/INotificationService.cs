namespace Cyverex.ServiceManager.Notifications.Contracts
{
    /// <summary>
    ///   This interface exposes methods to handle real-time notifications.
    /// </summary>
    public interface INotificationService
    {
        /// <summary>
        ///   Sends notifications on specified events.
        /// </summary>
        /// <param name="action">The notification action.</param>
        /// <param name="source">The notification source.</param>
        /// <param name="body">The notification body.</param>
        /// <param name="clientId">The client id.</param>
        Task OnEventAsync(NotificationAction action, NotificationSource source, object body, string? clientId = default);
    }
}
