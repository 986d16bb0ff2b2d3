/*
 * Notification settings; MaxMessagesToSend defaults to 10 unless set.
 */
namespace Cyverex.ServiceManager.Notifications.Contracts
{
    public class NotificationsSettings
    {
        public int MaxMessagesToSend { get; set; } = 10;
    }
}
