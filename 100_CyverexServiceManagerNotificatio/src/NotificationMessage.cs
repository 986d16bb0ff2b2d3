using System.Text.Json.Serialization;

namespace Cyverex.ServiceManager.Notifications.Contracts
{
    /// <summary>
    ///   Represents a message.
    /// </summary>
    public class NotificationMessage
    {
        /// <summary>
        ///   Gets or sets the action.
        /// </summary>
        public NotificationAction Action { get; set; }

        /// <summary>
        ///   Gets or sets the source.
        /// </summary>
        public string Source { get; set; } = null!;

        /// <summary>
        ///   Gets or sets the message content.
        /// </summary>
        public string? Body { get; set; }

        /// <summary>
        /// Excluded from JSON, so the user id never reaches clients in the serialized message.
        /// </summary>
        [JsonIgnore]
        public string? UserId { get; set; }
    }
}
