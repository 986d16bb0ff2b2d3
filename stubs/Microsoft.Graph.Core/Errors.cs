// Stand-in for Microsoft.Graph.Core 2.x (not served here): the error body of a failed Graph call and the exception
// that carries it with the HTTP status and headers.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace Microsoft.Graph
{
    /// <summary>
    /// Models a failed Graph call: an Error with code, message, details and a nested inner error
    /// (wrapped by ErrorResponse), and a ServiceException that uses the error's text as its
    /// message, keeps the status code, headers and raw body, and puts the status code first in
    /// ToString.
    /// </summary>
    public class ErrorDetail
    {
        public string Code { get; set; }

        public string Message { get; set; }

        public string Target { get; set; }
    }

    public class Error
    {
        public string Code { get; set; }

        public string Message { get; set; }

        public string Target { get; set; }

        public IEnumerable<ErrorDetail> Details { get; set; }

        public Error InnerError { get; set; }

        public string ThrowSite { get; set; }

        public string ClientRequestId { get; set; }

        public override string ToString()
        {
            var text = new StringBuilder();
            if (!string.IsNullOrEmpty(Code)) text.Append("Code: ").Append(Code).Append(Environment.NewLine);
            if (!string.IsNullOrEmpty(Message)) text.Append("Message: ").Append(Message).Append(Environment.NewLine);
            if (!string.IsNullOrEmpty(ThrowSite)) text.Append("Throw site: ").Append(ThrowSite).Append(Environment.NewLine);
            if (!string.IsNullOrEmpty(ClientRequestId)) text.Append("ClientRequestId: ").Append(ClientRequestId).Append(Environment.NewLine);
            if (InnerError != null) text.Append("Inner error:").Append(Environment.NewLine).Append(InnerError);
            return text.ToString();
        }
    }

    public class ErrorResponse
    {
        public Error Error { get; set; }
    }

    public class ServiceException : Exception
    {
        public ServiceException(Error error, Exception innerException = null)
            : this(error, null, default, innerException)
        {
        }

        public ServiceException(Error error, HttpResponseHeaders responseHeaders, HttpStatusCode statusCode,
            Exception innerException = null)
            : this(error, responseHeaders, statusCode, null, innerException)
        {
        }

        public ServiceException(Error error, HttpResponseHeaders responseHeaders, HttpStatusCode statusCode,
            string rawResponseBody, Exception innerException = null)
            : base(error?.ToString(), innerException)
        {
            Error = error;
            ResponseHeaders = responseHeaders;
            StatusCode = statusCode;
            RawResponseBody = rawResponseBody;
        }

        public Error Error { get; private set; }

        public HttpResponseHeaders ResponseHeaders { get; private set; }

        public HttpStatusCode StatusCode { get; private set; }

        public string RawResponseBody { get; private set; }

        public override string ToString()
        {
            return $"Status Code: {StatusCode}{Environment.NewLine}{base.ToString()}";
        }
    }
}
