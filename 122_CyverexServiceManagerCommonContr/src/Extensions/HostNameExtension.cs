using System.Net;

namespace Cyverex.ServiceManager.Common.Contracts.Extensions;


public static class HostNameExtension
{
    /// <summary>
    /// True for "localhost" and for a loopback address such as 127.0.0.1 or ::1; any other name or address gives false.
    /// </summary>
    /// <param name="hostName">A host name or IP address</param>
    public static bool IsLoopBackAddress(this string hostName)
    {
        if (string.Equals(hostName, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return IPAddress.TryParse(hostName, out var address) && IPAddress.IsLoopback(address);
    }
}
