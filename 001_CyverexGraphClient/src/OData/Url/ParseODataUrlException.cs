using System;
using System.Runtime.Serialization;
using System.Security;

namespace Cyverex.Graph.Client.OData.Url
{
    /// <summary>
    /// Represents an error that occurs when parsing an OData url.
    /// </summary>
    [Serializable]
    public sealed class ParseODataUrlException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ParseODataUrlException"/> class.
        /// </summary>
        public ParseODataUrlException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParseODataUrlException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        public ParseODataUrlException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParseODataUrlException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        public ParseODataUrlException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParseODataUrlException"/> class with serialized data.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext" /> that contains contextual information about the source or destination.</param>
        [SecuritySafeCritical]
        public ParseODataUrlException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
