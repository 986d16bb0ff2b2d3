/*
 * Conflict exception for a proxy address already in use; one constructor reuses the native
 * message, the other formats the address into the Errors.Exchange_ProxyAddressExists resource
 * text.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions
{
    public class ProxyAddressAlreadyExistsException : ConflictException
    {
        public ProxyAddressAlreadyExistsException(Exception nativeException) : base(nativeException.Message,
            nativeException)
        {
        }

        public ProxyAddressAlreadyExistsException(string address, Exception nativeException) : base(
            string.Format(Errors.Exchange_ProxyAddressExists, address), nativeException)
        {
        }
    }
}
