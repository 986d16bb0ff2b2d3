using System;
using System.Net;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Configuration.Contracts
{
    /// <summary>
    /// Represents the accessibility check results.
    /// </summary>
    public class AccessibilityCheckResult
    {
        /// <summary>
        /// Access counts as granted exactly when no failure has been recorded, so a fresh result is
        /// accessible until SetFailure is called.
        /// </summary>
        public bool Accessible => AccessFailure == null;

        public bool Readonly { get; set; }

        /// <summary>
        /// The failure if access was rejected.
        /// </summary>
        public Exception AccessFailure { get; private set; }

        /// <summary>
        /// HTTP status code. Null if there was no failure.
        /// </summary>
        public HttpStatusCode? StatusCode { get; private set; }

        public string SystemId { get; set; }

        public string ObjectType { get; set; }

        public string DisplayObjectType { get; set; }

        public string Account { get; set; }

        /// <summary>
        /// Sets the failure and status together so Accessible and StatusCode agree; passing a null
        /// failure makes the result accessible again.
        /// </summary>
        public void SetFailure(Exception failure, HttpStatusCode? statusCode)
        {
            AccessFailure = failure;
            StatusCode = statusCode;
        }

        /// <summary>
        /// Message-only failures are always reported as internal unavailability with status 503.
        /// </summary>
        public void SetFailure(string message)
        {
            AccessFailure = new UnavailableException(message, ExceptionSource.Internal);
            StatusCode = HttpStatusCode.ServiceUnavailable;
        }
    }
}
