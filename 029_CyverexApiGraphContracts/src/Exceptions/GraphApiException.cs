/*
 * Base type for the API's exceptions, with the usual Exception constructors, including the
 * serialization one. The filter maps this type itself to a 500 response, like any unrecognised
 * exception.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.Api.Graph.Contracts.Exceptions
{
    public class GraphApiException : Exception
    {
        public GraphApiException() { }

        public GraphApiException(string message) : base(message) { }

        public GraphApiException(string message, Exception innerException): base(message, innerException) { }

        protected GraphApiException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
