/*
 * Defines string constants for the notifications hub route and the client method name.
 */
namespace Cyverex.ServiceManager.Notifications.Contracts
{
    /// <summary>
    ///   Notification constants.
    /// </summary>
    public static class NotificationsConstants
    {
        public const string MethodName = "OnMessages";
        public const string HubRoute = "/hubs/notifications";
    }
}
