using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// The forms the clients of PolicyManagerServiceProxy.cs ask for (file API, product update, activation, settings
    /// providers). Without isSecure they are the service's own binding and address, the ones every other client
    /// uses. The secured form and the per-contract address are not in the sources: asking for either fails.
    /// </summary>
    public static partial class BindingFactory
    {
        public static Binding GetBinding(EndpointType type, bool isSecure)
        {
            if (isSecure)
                throw new NotSupportedException("A secured binding is not available for " + type + ".");
            return GetBinding(type);
        }

        public static EndpointAddress GetEndpointAddress(EndpointType type, string server, int port, bool isSecure)
        {
            if (isSecure)
                throw new NotSupportedException("A secured address is not available for " + type + ".");
            return GetEndpointAddress(type, server, port);
        }

        public static EndpointAddress GetEndpointAddress(EndpointType type, string server, int port, bool isSecure, bool isSession, string contractName)
        {
            throw new NotSupportedException("An address of its own for " + contractName + " is not available.");
        }
    }
}
