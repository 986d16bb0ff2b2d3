/*
 * Conflict exception for an existing property, passing an explicit message and the native
 * exception straight to the base.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions
{
    public class PropertyAlreadyExistsException : ConflictException
    {
        public PropertyAlreadyExistsException(string message, Exception nativeException) : base(message, nativeException)
        {
        }
    }
}
