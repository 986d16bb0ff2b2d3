/*
 * Reports a conflict when a subscription is already enabled, and keeps the service's native code
 * for the error details.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using System;

namespace Cyverex.ServiceManager.Audit.Contracts.Exceptions
{
    public class SubscriptionAlreadyEnabledException : ConflictException
    {
        public SubscriptionAlreadyEnabledException(string nativeCode, string message, Exception inner) : base(message, inner)
        {
            NativeCode = nativeCode;
        }
        /// <summary>
        /// MS-CODE
        /// </summary>
        public string NativeCode { get; set; }
        /// <summary>
        /// When NativeCode is null or empty, Code falls back to the text of StatusCode.
        /// </summary>
        public override ErrorDetails Details => new() {
            Message = base.Message,
            Code = string.IsNullOrEmpty(NativeCode) ? StatusCode.ToString() : NativeCode,
        };
    }
}
