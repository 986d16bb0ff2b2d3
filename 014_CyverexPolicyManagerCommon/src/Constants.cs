/*
 * Holds the service endpoint address templates, which are filled with string.Format.
 */
namespace Cyverex.PolicyManager.Common
{
    public static class Constants
    {
        /// <summary>
        /// {0} takes the port, and the host is always localhost.
        /// </summary>
        public const string WsAddressString = "http://localhost:{0}/PolicyManager/service";
        /// <summary>
        /// {0} is the host and {1} is the port.
        /// </summary>
        public const string NetTcpAddressString = "net.tcp://{0}:{1}/PolicyManager/service";
        /// <summary>
        /// Has no format placeholders, so string.Format leaves it unchanged.
        /// </summary>
        public const string NetPipeAddressString = "net.pipe://localhost/PolicyManager/service";

        /// <summary>
        /// {0} adds a per-session path segment, so each value gives its own pipe endpoint.
        /// </summary>
        public const string NetPipeAddressStringSession = "net.pipe://localhost/PolicyManager/pssession/{0}/service";
    }
}
