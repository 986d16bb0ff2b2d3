/*
 * Wraps a failed management call as a status-code exception that also keeps the service's own
 * error code.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using System.Net;

namespace Cyverex.ServiceManager.Audit.Contracts.Exceptions
{
    public class ManageOfficeException : StatusCodeException
    {
        public ManageOfficeException(HttpStatusCode statusCode, string nativeCode, string message) : base(statusCode, message)
        {
            NativeCode = nativeCode;
        }
        /// <summary>
        /// Reason
        /// </summary>
        public string NativeCode { get; set; }
        /// <summary>
        /// When NativeCode is null or empty, Code falls back to the text of StatusCode, so an empty
        /// native code is never returned as the code.
        /// </summary>
        public override ErrorDetails Details => new()
        {
            Message = base.Message,
            Code = string.IsNullOrEmpty(NativeCode) ? StatusCode.ToString() : NativeCode,
        };
    }
}
