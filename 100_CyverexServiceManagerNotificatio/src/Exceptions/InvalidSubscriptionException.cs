using System.Runtime.Serialization;

namespace Cyverex.ServiceManager.Notifications.Contracts.Exceptions
{
    /// <summary>
    /// Raised when a notification subscription cannot be accepted; the constructors only forward to
    /// Exception, so the message and inner exception carry all detail.
    /// </summary>
    public class InvalidSubscriptionException : Exception
    {
        #region Constructors

        public InvalidSubscriptionException()
        {
        }

        // Constructor that accepts a message
        public InvalidSubscriptionException(string message)
          : base(message)
        {
        }

        // Constructor that accepts a message and an inner exception
        public InvalidSubscriptionException(string message, Exception innerException)
          : base(message, innerException)
        {
        }

        // Constructor used when the exception is deserialized
        protected InvalidSubscriptionException(SerializationInfo info, StreamingContext context)
          : base(info, context)
        {
        }

        #endregion Constructors
    }
}
