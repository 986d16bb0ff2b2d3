/*
 * Reports an unavailable error for a disabled subscription and carries the service's native code
 * into the error details.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using System;

namespace Cyverex.ServiceManager.Audit.Contracts.Exceptions
{
    /// <summary>
    /// Tenant requests content but doesn't have an active subscription.
    /// </summary>
    public class SubscriptionDisabledException : UnavailableException
    {
        /// <summary>
        /// Use this overload when there is no inner exception; both overloads set NativeCode the
        /// same way.
        /// </summary>
        public SubscriptionDisabledException(string nativeCode, string message) : base(message)
        {
            NativeCode = nativeCode;
        }

        public SubscriptionDisabledException(string nativeCode, string message, Exception inner) : base(message, inner)
        {
            NativeCode = nativeCode;
        }
        /// <summary>
        /// MS-CODE
        /// </summary>
        public string NativeCode { get; set; }
        /// <summary>
        /// When NativeCode is null or empty, Code falls back to the text of StatusCode, whichever
        /// constructor built the exception.
        /// </summary>
        public override ErrorDetails Details => new()
        {
            Message = base.Message,
            Code = string.IsNullOrEmpty(NativeCode) ? StatusCode.ToString() : NativeCode,
        };
    }
}
