/*
 * Conflict exception for the already-disabled UM state, passing the message and native exception
 * directly to the base.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions
{
    public class UmAlreadyDisabledException : ConflictException
    {
        public UmAlreadyDisabledException(string message, Exception nativeException) : base(message, nativeException)
        {
        }
    }
}
