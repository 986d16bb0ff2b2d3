/*
 * Builds an exception that carries an HttpStatusCode and can report itself as an ErrorDetails.
 * Constructors that take no code keep the InternalServerError default.
 */
using System;
using System.Net;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts.Exceptions
{
    public class StatusCodeException : Exception
    {
        public HttpStatusCode StatusCode { get; } = HttpStatusCode.InternalServerError;

        public StatusCodeException(HttpStatusCode code, string message)
            : base(message)
        {
            this.StatusCode = code;
        }

        public StatusCodeException(HttpStatusCode code, string message, Exception innerException)
            : base(message, innerException)
        {
            this.StatusCode = code;
        }

        /// <summary>
        /// The template is formatted before the base call, e.g. ("Item {0} missing", 5) gives "Item
        /// 5 missing". A placeholder with no matching argument throws FormatException.
        /// </summary>
        public StatusCodeException(HttpStatusCode code, string messageTemplate, params object[] args)
            : this(code, string.Format(messageTemplate, args))
        {

        }

        public StatusCodeException()
        {
        }

        /// <summary>
        /// The enum name becomes the message, e.g. NotFound gives "NotFound".
        /// </summary>
        public StatusCodeException(HttpStatusCode code)
            : base(code.ToString())
        {
            this.StatusCode = code;
        }

        public StatusCodeException(string message)
            : base(message)
        {

        }

        public StatusCodeException(string message, Exception innerException)
            : base(message, innerException)
        {

        }

        /// <summary>
        /// A new object is built on each read. Code holds the enum name, and Source and InnerErrors
        /// stay null unless an override fills them.
        /// </summary>
        public virtual ErrorDetails Details => new()
        {
            Message = this.Message,
            Code = this.StatusCode.ToString()
        };
    }
}
