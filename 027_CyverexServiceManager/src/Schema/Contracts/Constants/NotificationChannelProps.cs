/*
 * Holds property names on a notification channel: connector, channel, team, recipients and
 * from-address.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
    public static class NotificationChannelProps
    {
        public const string Connector = "connector";
        public const string Channel = "channel";
        public const string Team = "team";
        public const string Recipients = "recipients";
        public const string FromAddress = "fromAddress";
    }
}
