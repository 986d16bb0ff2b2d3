/*
 * Builds the WCF endpoint addresses and bindings for the PolicyManager service. GetEndpointAddress
 * turns an EndpointType, server and port into an address, and GetBinding turns the same
 * EndpointType into a binding, so callers pass one type to both and pair the results. Each type
 * maps to one Get…Binding helper, and a type that matches no branch makes either method throw
 * ArgumentException. Every binding raises message size and XML reader quotas to Int32.MaxValue;
 * the bindings differ in timeouts and security.
 */
using System;
using System.Management.Automation;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

namespace Cyverex.PolicyManager.Common
{
    public static partial class BindingFactory
    {
        public static EndpointAddress GetEndpointAddress(EndpointType type, string server, int port)
        {
            if (type == EndpointType.NetPipe)
                return new EndpointAddress(new Uri($"net.pipe://localhost/PolicyManager/service"));
            else if (type == EndpointType.NetPipeSession)
                return new EndpointAddress(new Uri($"net.pipe://localhost/PolicyManager/pssession/{server}/service"));
            else if (type == EndpointType.NetTcp)
                return new EndpointAddress(new Uri($"net.tcp://{server}:{port}/PolicyManager/service"), EndpointIdentity.CreateDnsIdentity("localhost"));
            else if (type == EndpointType.WsHttp)
                return new EndpointAddress(new Uri($"http://localhost:{port}/PolicyManager/service"));

            // Reached for any EndpointType value that none of the four branches above match.
            throw new ArgumentException("type");
        }

        /// <summary>
        /// Matches the branches of GetEndpointAddress, so an address and binding built from the
        /// same type agree on the net.pipe, net.tcp or http scheme.
        /// </summary>
        public static Binding GetBinding(EndpointType type)
        {
            if (type == EndpointType.NetPipe)
                return GetNetNamedPipeBinding();
            if (type == EndpointType.NetPipeSession)
                return GetNetNamedPipeSessionBinding();
            if (type == EndpointType.NetTcp)
                return GetNetTcpBinding();
            else if (type == EndpointType.WsHttp)
                return GetWsHttpBinding();

            throw new ArgumentException("type");
        }

        public static WSHttpBinding GetWsHttpBinding()
        {
            var ws = new WSHttpBinding();
            // Receive and send allow 30 minutes, while open and close allow 10, so a call may run
            // up to 30 minutes before it faults.
            ws.ReceiveTimeout = new TimeSpan(0, 30, 0);
            ws.SendTimeout = new TimeSpan(0, 30, 0);
            ws.OpenTimeout = new TimeSpan(0, 10, 0);
            ws.CloseTimeout = new TimeSpan(0, 10, 0);
            // Setting these to Int32.MaxValue, together with the reader quotas below, removes the
            // size limits on incoming messages, which the default 65536-byte limit would otherwise
            // reject.
            ws.MaxBufferPoolSize = Int32.MaxValue;
            ws.MaxReceivedMessageSize = Int32.MaxValue;
            ws.ReaderQuotas = new XmlDictionaryReaderQuotas()
            {
                MaxDepth = Int32.MaxValue,
                MaxArrayLength = Int32.MaxValue,
                MaxStringContentLength = Int32.MaxValue,
                MaxBytesPerRead = Int32.MaxValue,
                MaxNameTableCharCount = Int32.MaxValue,
            };

            return ws;
        }

        public static NetTcpBinding GetNetTcpBinding()
        {
            // Transport security with Windows credentials authenticates the caller's Windows
            // account over TCP.
            var rv = new NetTcpBinding(SecurityMode.Transport);
            rv.ReceiveTimeout = new TimeSpan(0, 30, 0);
            rv.SendTimeout = new TimeSpan(0, 30, 0);
            rv.OpenTimeout = new TimeSpan(0, 10, 0);
            rv.CloseTimeout = new TimeSpan(0, 10, 0);
            rv.MaxBufferPoolSize = Int32.MaxValue;
            rv.MaxReceivedMessageSize = Int32.MaxValue;
            rv.ReaderQuotas = new XmlDictionaryReaderQuotas()
            {
                MaxDepth = Int32.MaxValue,
                MaxArrayLength = Int32.MaxValue,
                MaxStringContentLength = Int32.MaxValue,
                MaxBytesPerRead = Int32.MaxValue,
                MaxNameTableCharCount = Int32.MaxValue,
            };
            rv.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;

            // EncryptAndSign both encrypts and signs every message on the TCP channel.
            rv.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign;

            return rv;
        }
        public static NetNamedPipeBinding GetNetNamedPipeBinding()
        {
            // Named pipes get no security and TimeSpan.MaxValue for receive and send, so an idle
            // or long call never times out there. The 10-minute open and close limits still apply.
            var rv = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
            rv.ReceiveTimeout = TimeSpan.MaxValue;
            rv.SendTimeout = TimeSpan.MaxValue;
            rv.OpenTimeout = new TimeSpan(0, 10, 0);
            rv.CloseTimeout = new TimeSpan(0, 10, 0);
            rv.MaxBufferPoolSize = Int32.MaxValue;
            rv.MaxReceivedMessageSize = Int32.MaxValue;
            rv.ReaderQuotas = new XmlDictionaryReaderQuotas()
            {
                MaxDepth = Int32.MaxValue,
                MaxArrayLength = Int32.MaxValue,
                MaxStringContentLength = Int32.MaxValue,
                MaxBytesPerRead = Int32.MaxValue,
                MaxNameTableCharCount = Int32.MaxValue,
            };

            // A protection level of None matches the None security mode passed to the constructor.
            rv.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.None;

            return rv;
        }

        /// <summary>
        /// Gives the same settings as GetNetNamedPipeBinding. The session endpoint differs only in
        /// the pipe path that GetEndpointAddress builds.
        /// </summary>
        public static NetNamedPipeBinding GetNetNamedPipeSessionBinding()
        {
            var rv = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
            rv.ReceiveTimeout = TimeSpan.MaxValue;
            rv.SendTimeout = TimeSpan.MaxValue;
            rv.OpenTimeout = new TimeSpan(0, 10, 0);
            rv.CloseTimeout = new TimeSpan(0, 10, 0);
            rv.MaxBufferPoolSize = Int32.MaxValue;
            rv.MaxReceivedMessageSize = Int32.MaxValue;
            rv.ReaderQuotas = new XmlDictionaryReaderQuotas()
            {
                MaxDepth = Int32.MaxValue,
                MaxArrayLength = Int32.MaxValue,
                MaxStringContentLength = Int32.MaxValue,
                MaxBytesPerRead = Int32.MaxValue,
                MaxNameTableCharCount = Int32.MaxValue,
            };

            rv.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.None;

            return rv;
        }
    }
}
